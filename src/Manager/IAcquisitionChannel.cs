/*
 * Describes one acquisition channel: its fixed identity (name, colour, mode, cryo flags,
 * transmitted light), the ranges its exposure and intensity allow, and the settings a panel may
 * write back.
 */
using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>One acquisition channel of the instrument; raises PropertyChanged with the member's name.</summary>
    public interface IAcquisitionChannel : INotifyPropertyChanged
    {
        string Name { get; }

        DisplayColor Color { get; }

        bool CanTLContrast { get; }

        bool IsActive { get; }

        bool IsTransmittedLight { get; }

        LaAcquisitionMode AcquisitionMode { get; }

        /// <summary>
        /// A flags value; a channel usable in both conditions carries Ambient | Cryo.
        /// </summary>
        CryoOption Cryo { get; }

        Limits<Percentage> IntensityLimits { get; }

        Limits<Dwell> ExposureLimits { get; }

        Dwell Exposure { get; set; }

        Percentage Intensity { get; set; }

        ContrastEnhancementMethod ContrastEnhancementMethod { get; set; }

        ushort PixelMin { get; set; }

        ushort PixelMax { get; set; }
    }
}
