/*
 * Holds the Velox plugin's serialized settings as a data contract: the enabled flag, the default
 * additive opacity and the assembly version. Each public setter raises PropertyChanged only when
 * the value actually changes, which lets listeners such as the settings view model mirror these
 * values.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Maps.Plugins.Interfaces.Services.AnalyticsService;

namespace Maps.Plugin.Velox.Plugin.Services
{
    /// <summary>
    /// Holds information about the settings of the Velox plugin.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(Version))]
    public class VeloxSettings : INotifyPropertyChanged, IVeloxSettings
    {
        /// <summary>
        /// The initializer stores this assembly's version on construction; a serialized Version
        /// member replaces it when settings are read back.
        /// </summary>
        private Version version = typeof(VeloxSettings).Assembly.GetName().Version;

        #region Properties

        [DataMember]
        internal Version Version
        {
            get => version;
            private set => version = value;
        }

        private bool isVeloxEnabled;

        /// <summary>
        /// Whether the Velox plugin is enabled.
        /// </summary>
        [DataMember]
        public bool IsVeloxEnabled
        {
            get => isVeloxEnabled;
            set
            {
                if (isVeloxEnabled != value)
                {
                    isVeloxEnabled = value;
                    OnPropertyChanged(nameof(IsVeloxEnabled));
                }
            }
        }

        /// <summary>
        /// While this is null the getter reports 0.5. The first assignment, even of 0.5, counts as
        /// a change and raises PropertyChanged, since null differs from any number.
        /// </summary>
        private double? defaultAdditiveOpacity;

        /// <summary>
        /// The default additive opacity.
        /// </summary>
        [DataMember]
        public double DefaultAdditiveOpacity
        {
            get => defaultAdditiveOpacity ?? 0.5;
            set
            {
                if (defaultAdditiveOpacity != value)
                {
                    defaultAdditiveOpacity = value;
                    OnPropertyChanged(nameof(DefaultAdditiveOpacity));
                }
            }
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
