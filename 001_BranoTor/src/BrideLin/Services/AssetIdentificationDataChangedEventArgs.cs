/*
 * Pairs two string-keyed dictionaries, OldData and NewData, so a handler can compare the state
 * before and after a change.
 */
using SharedBase;
using System.Collections.Generic;

namespace BranoTor.BrideLin.Services
{
    public class AssetIdentificationDataChangedEventArgs
    {
        public IDictionary<string, string> OldData { get; set; }
        public IDictionary<string, string> NewData { get; set; }
    }
}
