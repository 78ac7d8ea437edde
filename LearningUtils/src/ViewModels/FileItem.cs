/*
 * Holds one file entry's label, flags and status for binding; each marked field becomes a
 * generated property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace LearningUtils.ViewModels
{
    public partial class FileItem : ObservableObject
    {
        /// <summary>
        /// Unlike the generated properties, setting this raises no change notification.
        /// </summary>
        public Guid Id { get; set; }

        [ObservableProperty]
        private string _display = "";

        [ObservableProperty]
        private bool _isProcessing;

        [ObservableProperty]
        private bool _isReady;

        [ObservableProperty]
        private string _statusText = "";
    }
}
