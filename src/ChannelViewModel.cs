/*
 * Holds a copy of an acquisition channel's settings, taken once at construction and kept in its
 * own fields rather than read through to the channel. Name, colour, contrast ability and
 * acquisition mode are fixed after that. Exposure, intensity, cryo option, contrast method and the
 * selection flag can be changed and notify on every assignment, but nothing in this class writes
 * them back to the channel.
 */
using Rendario.Types;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Plugins.ViewModels;
using System.Collections.Generic;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class ChannelViewModel : ViewModelBase
    {
        public bool Selected
        {
            get { return selected; }
            // Raises a change notification on each assignment, even when the value is the same.
            set
            {
                selected = value;
                OnPropertyChanged("Selected");
            }
        }

        public string Name { get; private set; }
        public Color Color { get; private set; }
        public bool CanTLContrast { get; private set; }
        public Dwell Exposure
        {
            get { return exposure; }
            set
            {
                exposure = value;
                OnPropertyChanged("Exposure");
            }
        }
        public Percentage Intensity
        {
            get { return intensity; }
            set
            {
                intensity = value;
                OnPropertyChanged("Intensity");
            }
        }
        public CryoOption CryoOption
        {
            get { return cryoOption; }
            set
            {
                cryoOption = value;
                OnPropertyChanged("CryoOption");
            }
        }
        public LaAcquisitionMode AcquisitionMode { get; private set; }

        public ContrastEnhancementMethod ContrastEnhancementMethod
        {
            get { return contrastEnhancementMethod; }
            set
            {
                contrastEnhancementMethod = value;
                OnPropertyChanged("ContrastEnhancementMethod");
            }
        }

        /// <summary>
        /// Exposes the same list instance that the constructor builds.
        /// </summary>
        public IList<ContrastEnhancementMethod> ContrastMethodOptions
        {
            get { return contrastMethodOptions; }
        }

        private bool selected;
        private IList<ContrastEnhancementMethod> contrastMethodOptions;
        private Dwell exposure;
        private Percentage intensity;
        private CryoOption cryoOption;
        private ContrastEnhancementMethod contrastEnhancementMethod;

        public ChannelViewModel(IAcquisitionChannel info)
		{
			Name = info.Name;
			Color = info.Color;
            CanTLContrast = info.CanTLContrast;
			// These are set through their setters, so each raises its change notification during
			// construction.
			Exposure = info.Exposure;
			Intensity = info.Intensity;
            AcquisitionMode = info.AcquisitionMode;
            ContrastEnhancementMethod = info.ContrastEnhancementMethod;
            CryoOption = info.Cryo;
            // The options list holds every enum value in the order Enum.GetValues returns them.
            contrastMethodOptions = new List<ContrastEnhancementMethod>();
            foreach (ContrastEnhancementMethod method in System.Enum.GetValues(typeof(ContrastEnhancementMethod)))
            {
                contrastMethodOptions.Add(method);
            }
            OnPropertyChanged("ContrastMethodOptions");
        }
    }
}
