/*
 * Holds acquisition settings as fields behind properties. Every setter goes through Set, which
 * stores the value and raises PropertyChanged only when the value differs. Nothing here checks a
 * value against the instrument's limits or keeps fields consistent with each other. A
 * ZStackOption, its plane count and spacing, or an AutoFocusChannel index are taken as given.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// What an acquisition of a tile set or a snapshot uses: focus, focus series, channels, objective
    /// and time series. Each change raises PropertyChanged with the property's name.
    /// </summary>
    public class LaAcquisitionParameters : INotifyPropertyChanged
    {
        private Length focusStart;
        private Length spacing;
        /// <summary>
        /// Focus and AutoFocusStepSize start as Length.Empty, whereas FocusStart and Spacing start
        /// as default(Length).
        /// </summary>
        private Length focus = Length.Empty;
        private Length autoFocusStepSize = Length.Empty;
        private int numberOfPlanes;
        /// <summary>
        /// A new set of parameters asks for one time frame, with TimeIntervalMS left at 0.
        /// </summary>
        private int timeFrames = 1;
        /// <summary>
        /// Nothing here adjusts this index when the visible channel list changes, so it has to be
        /// checked against that list when read.
        /// </summary>
        private int autoFocusChannel = -1;
        private double timeIntervalMS;
        private ZStackOption zStackOption;
        private LaFocusOption focusOption;
        private LaAcquisitionMode acquisitionMode;
        private ShadingCorrectionSaveChoice shadingCorrectionChoice;
        private Immersion? objectiveImmersion;
        private string objectiveMagnification;
        private LaWdInterpolationData wdInterpolationData;
        /// <summary>
        /// Starts as an empty list. Set compares lists by reference, so adding to or editing this
        /// list raises no PropertyChanged; only assigning another list does.
        /// </summary>
        private List<ChannelParameters> channels = new List<ChannelParameters>();

        public event PropertyChangedEventHandler PropertyChanged;

        public Length FocusStart { get { return focusStart; } set { Set(ref focusStart, value, nameof(FocusStart)); } }

        public Length Spacing { get { return spacing; } set { Set(ref spacing, value, nameof(Spacing)); } }

        public Length Focus { get { return focus; } set { Set(ref focus, value, nameof(Focus)); } }

        public Length AutoFocusStepSize { get { return autoFocusStepSize; } set { Set(ref autoFocusStepSize, value, nameof(AutoFocusStepSize)); } }

        public int NumberOfPlanes { get { return numberOfPlanes; } set { Set(ref numberOfPlanes, value, nameof(NumberOfPlanes)); } }

        public int TimeFrames { get { return timeFrames; } set { Set(ref timeFrames, value, nameof(TimeFrames)); } }

        /// <summary>Index into TileSetEditViewModel.Channels (the visible channels of the current mode and cryo mode) of the channel that autofocus scores; -1 for none.</summary>
        public int AutoFocusChannel { get { return autoFocusChannel; } set { Set(ref autoFocusChannel, value, nameof(AutoFocusChannel)); } }

        public double TimeIntervalMS { get { return timeIntervalMS; } set { Set(ref timeIntervalMS, value, nameof(TimeIntervalMS)); } }

        public ZStackOption ZStackOption { get { return zStackOption; } set { Set(ref zStackOption, value, nameof(ZStackOption)); } }

        public LaFocusOption FocusOption { get { return focusOption; } set { Set(ref focusOption, value, nameof(FocusOption)); } }

        public LaAcquisitionMode AcquisitionMode { get { return acquisitionMode; } set { Set(ref acquisitionMode, value, nameof(AcquisitionMode)); } }

        public ShadingCorrectionSaveChoice ShadingCorrectionChoice { get { return shadingCorrectionChoice; } set { Set(ref shadingCorrectionChoice, value, nameof(ShadingCorrectionChoice)); } }

        public Immersion? ObjectiveImmersion { get { return objectiveImmersion; } set { Set(ref objectiveImmersion, value, nameof(ObjectiveImmersion)); } }

        public string ObjectiveMagnification { get { return objectiveMagnification; } set { Set(ref objectiveMagnification, value, nameof(ObjectiveMagnification)); } }

        /// <summary>
        /// Also compared by reference: changing a point inside the current object raises nothing.
        /// </summary>
        public LaWdInterpolationData WDInterpolationData { get { return wdInterpolationData; } set { Set(ref wdInterpolationData, value, nameof(WDInterpolationData)); } }

        public List<ChannelParameters> Channels { get { return channels; } set { Set(ref channels, value, nameof(Channels)); } }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            // EqualityComparer<T>.Default uses the type's own equality, so an equal value is
            // silent. Setting TimeFrames from 1 to 1 raises nothing, while 1 to 3 raises
            // "TimeFrames". For the nullable immersion, null to null is silent as well.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                // The field is stored before the event is raised, so handlers read the new value;
                // the event runs on the setter's thread.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
