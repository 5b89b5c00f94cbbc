/*
 * Carries one read-only row of patient, case, date, size and file-path data for a selectable list.
 * It raises PropertyChanged only for the selection flag, the one member that can change after
 * construction.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;

namespace BranoTor.Controls
{
    public class DSFileListEntry : INotifyPropertyChanged
    {
        public string PatientName { get; }
        public string CaseName { get;}
        public DateTime Date { get; }
        /// <summary>
        /// Formatted once in the constructor with the culture current at that moment, so it does
        /// not follow a later culture change.
        /// </summary>
        public string ShortDateString { get; }
        public long FileSize { get; }
        /// <summary>
        /// Keeps the caller's array reference, so later edits to that array show through this
        /// entry.
        /// </summary>
        public string[] FilePaths { get; }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value again raises no event.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }
        /// <summary>
        /// New entries start selected.
        /// </summary>
        private bool _isSelected = true;

        public bool IsOnlyMainButtonDisabled
        {
            // Always false for every entry.
            get { return false; }
        }

        public DSFileListEntry(string patientName, string caseName, DateTime date, long fileSize, string[] filePaths)
        {
            this.PatientName = patientName;
            this.CaseName = caseName;
            this.Date = date;
            this.ShortDateString = date.ToShortDateString();
            this.FileSize = fileSize;
            this.FilePaths = filePaths;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// IsSelected passes its name explicitly, so the caller-name default only fills in for
        /// calls that omit the argument.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
