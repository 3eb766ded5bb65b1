/*
 * Declares what the plug-in's panels can read, set and hear from the instrument. Objective,
 * channel, focus and focus step size each pair a read-only property with a Set method and a
 * Changed event, while the acquisition and cryo modes can only be read. Lengths here are the
 * instrument-side Base.Types.Length structs in meters, and buttons and boards are matched by
 * integer tag.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Interfaces;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// The LA instrument as the view models see it: its connection, objectives, channels, focus,
    /// live stream and the instrument-defined buttons, boards and experiments.
    /// </summary>
    public interface ILaMicroscopeManager : IMicroscopeManager
    {
        IList<CustomButtonDescription> CustomButtons { get; }

        /// <summary>
        /// The tag is the Tag of one of the CustomButtonDescription entries in CustomButtons.
        /// </summary>
        void PressCustomButton(int tag);

        IEnumerable<InfoBoardDescription> InfoBoards { get; }

        /// <summary>
        /// The event's Tag says which InfoBoardDescription, by its Tag, the Message belongs to.
        /// </summary>
        event EventHandler<InfoBoardChangedEventArgs> InfoBoardChanged;

        IList<LaObjective> AvailableObjectives { get; }

        LaObjective CurrentObjective { get; }

        event EventHandler<EventArgs<LaObjective>> CurrentObjectiveChanged;

        /// <summary>False when queued jobs expect an immersion other than the given one.</summary>
        bool CheckConsistentImmersionInQueue(Immersion immersion);

        void SetCurrentObjective(object sender, LaObjective objective);

        IEnumerable<IAcquisitionChannel> AvailableAcquisitionChannels { get; }

        IAcquisitionChannel CurrentAcquisitionChannel { get; }

        event EventHandler<EventArgs<IAcquisitionChannel>> CurrentAcquisitionChannelChanged;

        void SetAcquisitionChannel(object sender, IAcquisitionChannel channel);

        IList<LaAcquisitionMode> AvailableAcquisitionModes { get; }

        LaAcquisitionMode CurrentAcquisitionMode { get; }

        /// <summary>
        /// A CryoOption flags value with no setter on this interface; changes arrive only through
        /// CurrentCryoModeChanged.
        /// </summary>
        CryoOption CurrentCryoMode { get; }

        event EventHandler CurrentCryoModeChanged;

        /// <summary>
        /// Min and Max are meter-based Base lengths; ToRendarioType turns them into Rendario.Types
        /// lengths for unit-aware display.
        /// </summary>
        Limits<Length> FocusLimits { get; }

        Limits<Length> FocusStepSizeLimits { get; }

        Length CurrentFocus { get; }

        event EventHandler<EventArgs<Length>> CurrentFocusChanged;

        void SetCurrentFocus(object sender, Length focus);

        Length FocusStepSize { get; }

        void SetFocusStepSize(Length stepSize);

        event EventHandler FocusStepSizeChanged;

        /// <summary>The z step that samples the current objective at the Nyquist rate.</summary>
        Length GetNyquistZStep();

        void StartAutofocus(object sender);

        Position CurrentStagePosition { get; }

        bool LiveStreamIsRunning { get; }

        /// <summary>
        /// The new running state arrives in EventArgs&lt;bool&gt;.Data.
        /// </summary>
        event EventHandler<EventArgs<bool>> LiveSteamIsRunningChanged;

        void ApplyTileSetDefinition(object sender, ITileLayer tileLayer);

        void ApplyMicroscopeSettings(ITileLayer tileLayer);

        FeatureSupport FeatureSupport { get; }

        IEnumerable<string> GetPredefinedExperiments();

        void EditPredefinedExperiment(string experimentName);

        event EventHandler PredefinedExperimentsChanged;

        bool HasInterlock { get; }

        void ResetInterlock();

        bool ShadingCorrectionSupported { get; }

        bool CanCorrectAcquisitionChannel(string channelName);

        IEnumerable<LaFocusOption> AvailableFocusOptions { get; }

        /// <summary>
        /// Handlers receive the options as an IList in Data, while AvailableFocusOptions gives them
        /// as an IEnumerable.
        /// </summary>
        event EventHandler<EventArgs<IList<LaFocusOption>>> AvailableFocusOptionsChanged;
    }

    /// <summary>The instrument's settings, handed to the panels that keep them.</summary>
    public interface ILaMicroscopeSettings
    {
    }
}
