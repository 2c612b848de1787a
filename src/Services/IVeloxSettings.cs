/*
 * Velox settings that raise PropertyChanged, covering the enabled flag and a default additive
 * opacity.
 */
using System.ComponentModel;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public interface IVeloxSettings : INotifyPropertyChanged
    {
        bool IsVeloxEnabled { get; set; }
        double DefaultAdditiveOpacity { get; set; }
    }
}
