/*
 * Checks how the logbook JSON read by the free disk space dialog maps onto RootObject, its Data
 * entries and their FoundCase items. A logbook missing a required part must fail with
 * JsonSerializationException instead of giving an object with empty members.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace BranoTor.Tests
{
    public class RootObjectTests
    {
        /// <summary>
        /// In this verbatim string, doubled quotes are JSON quotes and each \\ in the paths is one
        /// JSON-escaped backslash.
        /// </summary>
        private const string Logbook = @"[{""Version"":""1.0"",""Data"":[{""Timestamp"":""2024-01-02T03:04:05"",""Days"":30,""TotalSize"":300,""NumberFiles"":2,
            ""FoundCases"":[{""CaseName"":""Case 1"",""PatientName"":""%%%UNKNOWN%%%"",""TotalSize"":300,""LastModified"":""2023-11-01T10:00:00"",
            ""EntFilePaths"":[""C:\\Cases\\a.ent"",""C:\\Cases\\b.ent""]}]}]}]";

        /// <summary>
        /// The file finder writes an array of logbooks; each is read as the free disk space dialog
        /// reads it.
        /// </summary>
        [Fact]
        public void Logbook_IsReadIntoCases()
        {
            // The top level is an array, so it is read as a JArray and its single element is
            // converted.
            var logbooks = (JArray)JsonConvert.DeserializeObject(Logbook);
            RootObject root = logbooks.Single().ToObject<RootObject>();

            FoundCase foundCase = root.Data.Single().FoundCases.Single();
            Assert.Equal("Case 1", foundCase.CaseName);
            Assert.Equal(300, foundCase.TotalSize);
            Assert.Equal(new[] { @"C:\Cases\a.ent", @"C:\Cases\b.ent" }, foundCase.EntFilePaths);
        }

        /// <summary>
        /// Each row drops something the full logbook has: the Data list, the Version with most
        /// entry fields, or a case's EntFilePaths.
        /// </summary>
        [Theory]
        [InlineData(@"{""Version"":""1.0""}")]
        [InlineData(@"{""Data"":[{""Days"":30}]}")]
        [InlineData(@"{""Data"":[{""FoundCases"":[{""CaseName"":""c"",""PatientName"":""p"",""TotalSize"":1,""LastModified"":""2024-01-01T00:00:00""}]}]}")]
        public void Logbook_WithoutRequiredPart_IsRejected(string json)
        {
            Assert.Throws<JsonSerializationException>(() => JObject.Parse(json).ToObject<RootObject>());
        }
    }
}
