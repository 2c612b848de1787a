/*
 * Backs one mode button. It holds the command to run, the group Guid that is passed to that
 * command as its parameter, a label, and selected and enabled flags that raise change
 * notifications.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using System;

namespace Maps.Plugin.Velox.Plugin.Controls.QuantModeControl
{
    public class ModeButtonViewModel : ViewModelBase
    {
        public IMapsCommand SelectModeCommand { get; set; }
        public object CommandParameter => this.GroupGuid;
        public Guid GroupGuid { get; set; }

        public string Content { get; set; }

        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // A notification is raised only when the value actually changes, so assigning the
                // current value again raises no PropertyChanged.
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        private bool isEnabled;
        public bool IsEnabled
        {
            get => isEnabled;
            // The setter is internal, so only this assembly can enable or disable the button;
            // other code can only read the flag.
            internal set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }
    }
}
