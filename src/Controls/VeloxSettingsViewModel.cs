using System;
using System.ComponentModel;
using Maps.Common.Types;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;

namespace Maps.Plugin.Velox.Plugin.Controls
{
    /// <summary>
    /// View model of the <see cref="VeloxSettingsView"/>.
    /// </summary>
    /// <seealso cref="Maps.Plugins.ViewModels.ViewModelBase" />
    /// <seealso cref="Maps.Plugins.ViewModels.Interfaces.ISettings" />
    public class VeloxSettingsViewModel : ViewModelBase, ISettings
    {
        #region Fields

        /// <summary>
        /// Passed as the precision to DoubleEqualsWithPrecision. Opacity values that method treats
        /// as equal do not raise PropertyChanged and do not mark the view model dirty.
        /// </summary>
        private const int FloatingPointComparisonTolerance = 2;

        private readonly IVeloxSettings settings;

        private double defaultAdditiveOpacity;
        private bool isVeloxEnabled;
        private bool isDirty;

        #endregion
         
        #region Properties

        /// <summary>
        /// Gets or sets the default additive opacity.
        /// </summary>
        /// <value>The default additive opacity.</value>
        public double DefaultAdditiveOpacity
        {
            get => defaultAdditiveOpacity;
            set
            {
                // Compared with a tolerance rather than with ==, so small floating-point
                // differences, such as the echo from the settings object, are not counted as user
                // edits.
                if (!defaultAdditiveOpacity.DoubleEqualsWithPrecision(value, FloatingPointComparisonTolerance))
                {
                    defaultAdditiveOpacity = value;
                    OnPropertyChanged(nameof(DefaultAdditiveOpacity));
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Velox is
        /// enabled.
        /// </summary>
        /// <value><c>true</c> if enabled, <c>false</c> if disabled.</value>
        public bool IsVeloxEnabled
        {
            get => isVeloxEnabled;
            set
            {
                if (value != isVeloxEnabled)
                {
                    isVeloxEnabled = value;
                    OnPropertyChanged(nameof(IsVeloxEnabled));
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VeloxSettingsViewModel" /> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public VeloxSettingsViewModel(IVeloxSettings settings)
        {
            // The subscription is released in OnDispose. Without that, the settings object would
            // keep this view model alive.
            this.settings = settings;
            settings.PropertyChanged += Settings_PropertyChanged;
        }

        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The names are matched against this class's property names, so the IVeloxSettings
            // properties must keep the same names. Values are routed through the public setters,
            // so an outside change marks this view model dirty.
            if (e.PropertyName == nameof(IsVeloxEnabled))
            {
                IsVeloxEnabled = settings.IsVeloxEnabled;
                return;
            }
            if (e.PropertyName == nameof(DefaultAdditiveOpacity))
            {
                DefaultAdditiveOpacity = settings.DefaultAdditiveOpacity;
                return;
            }
        }

        

        #region ISettings Implementations 

        /// <summary>
        /// True when user has changed anything, false otherwise.
        /// </summary>
        public bool IsDirty
        {
            get => isDirty;
            private set
            {
                // AreSettingsChanged fires on both transitions, including the reset to false after
                // Apply or ImportSettings.
                if (value != isDirty)
                {
                    isDirty = value;
                    OnPropertyChanged(nameof(IsDirty));
                    OnAreSettingsChanged();
                }
            }
        }

        /// <summary>
        /// True if all settings are valid; otherwise false.
        /// </summary>
        public bool IsValid => true;

        #endregion

        #endregion
        #region Events

        /// <summary>
        /// Triggered when user changes anything related with this control.
        /// </summary>
        public event EventHandler AreSettingsChanged;

        #endregion

        #region ISettings Implementations 


        /// <summary>
        /// Applies the plugin settings.
        /// </summary>
        /// <returns>Result of apply method</returns>
        public ApplySettingsResult Apply()
        {
            Log.Info("Applying Settings");
            if (!IsDirty)
            {
                return ApplySettingsResult.None;
            }

            // Read before the write below; once the settings are updated the two values are equal
            // and the change could no longer be detected.
            var providerChanged = settings.IsVeloxEnabled != IsVeloxEnabled;
            settings.IsVeloxEnabled = IsVeloxEnabled;
            settings.DefaultAdditiveOpacity = DefaultAdditiveOpacity;

            // Cleared last, after the writes and any change notifications they raise back into
            // this class.
            IsDirty = false;
            return providerChanged ? ApplySettingsResult.ProviderChanged : ApplySettingsResult.None;
        }
      
        /// <summary>
        /// Imports the plugin settings and resets IsDirty.
        /// </summary>
        public void ImportSettings()
        {
            // Writes the backing fields directly, so the import neither raises PropertyChanged nor
            // sets IsDirty. RefreshSettings raises the notifications separately.
            defaultAdditiveOpacity = settings.DefaultAdditiveOpacity;
            isVeloxEnabled = settings.IsVeloxEnabled;
            IsDirty = false;
        }

        /// <summary>
        /// Refreshes the settings.
        /// </summary>
        public void RefreshSettings()
        {
            OnPropertyChanged(nameof(IsVeloxEnabled));
            OnPropertyChanged(nameof(DefaultAdditiveOpacity));
        }

        #endregion

        #region Methods

        private void OnAreSettingsChanged()
        {
            AreSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc />
        protected override void OnDispose(bool disposing)
        {
            if(disposing)
                settings.PropertyChanged -= Settings_PropertyChanged;

            base.OnDispose(disposing);
        }

        #endregion
    }
}
