using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Maps.Common.PerseusBase;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// A colour as the instrument gives it. It becomes the WPF colour that a panel shows only when
    /// converted, so the instrument's classes hold no WPF type and load where WPF does not.
    /// </summary>
    public struct DisplayColor
    {
        private readonly System.Drawing.Color color;

        public DisplayColor(System.Drawing.Color color)
        {
            this.color = color;
        }

        public static implicit operator System.Windows.Media.Color(DisplayColor displayColor)
        {
            var color = displayColor.color;
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }

    /// <summary>An objective lens.</summary>
    public class LaObjective
    {
        private readonly DisplayColor magColor;

        public LaObjective(string magnification, Immersion immersion, DisplayColor magColor, IEnumerable<Length> zSteps)
        {
            Magnification = magnification;
            Immersion = immersion;
            this.magColor = magColor;
            ZSteps = zSteps;
        }

        public string Magnification { get; }

        public Immersion Immersion { get; }

        public System.Windows.Media.Color MagColor => magColor;

        /// <summary>The focus steps offered with this objective.</summary>
        public IEnumerable<Length> ZSteps { get; }
    }

    public class FeatureSupport
    {
        public FeatureSupport(bool predefinedExperiments)
        {
            PredefinedExperiments = predefinedExperiments;
        }

        public bool PredefinedExperiments { get; }
    }

    /// <summary>The settings of one channel taken into an acquisition.</summary>
    public class ChannelParameters
    {
        public string Name { get; set; }

        public Dwell Exposure { get; set; }

        public Percentage Intensity { get; set; }

        public ContrastEnhancementMethod ContrastEnhancementMethod { get; set; }
    }

    /// <summary>Up to three focus points (working distance and stage position) to interpolate the focus of a tile set from.</summary>
    public class LaWdInterpolationData
    {
        public Length? Point1Distance { get; set; }

        public Length? Point2Distance { get; set; }

        public Length? Point3Distance { get; set; }

        public Position? Point1Position { get; set; }

        public Position? Point2Position { get; set; }

        public Position? Point3Position { get; set; }
    }

    /// <summary>One image with the given parameters, at the stage position or, when null, where the stage is.</summary>
    public class LaSnapshotJob : IJob
    {
        public LaAcquisitionParameters AcquisitionParameters { get; set; }

        public Position? StagePosition { get; set; }
    }

    /// <summary>A run of one of the instrument's predefined experiments.</summary>
    public class LaExperimentAcquisitionJob : IJob
    {
        public string ExperimentName { get; set; }
    }

    public class CustomButtonDescription
    {
        public string ToolTip { get; set; }

        public Bitmap Image { get; set; }

        public int Tag { get; set; }
    }

    public class InfoBoardDescription
    {
        public string Label { get; set; }

        public int Tag { get; set; }

        public bool Active { get; set; }
    }

    public class InfoBoardChangedEventArgs : EventArgs
    {
        public InfoBoardChangedEventArgs(int tag, string message)
        {
            Tag = tag;
            Message = message;
        }

        public int Tag { get; }

        public string Message { get; }
    }

    /// <summary>The navigation camera, whose image is imported into the project.</summary>
    public interface INavCamAcquisition
    {
        event EventHandler<NavCamAcquisitionCompleteEventArgs> NavCamAcquisitionComplete;

        bool IsAvailable { get; }

        void AcquireNavCamImage();
    }

    public class NavCamAcquisitionCompleteEventArgs : EventArgs
    {
        public NavCamAcquisitionCompleteEventArgs(bool success, string errorMessage)
        {
            Success = success;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; }

        public string ErrorMessage { get; }
    }
}
