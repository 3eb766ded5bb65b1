using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public enum LaAcquisitionMode
    {
        Default,
        EnergyFiltered
    }

    public enum ContrastEnhancementMethod
    {
        None,
        PhaseContrast,
        DifferentialInterference
    }

    /// <summary>The cryo conditions a channel works in; a channel is offered when its flags meet the current mode's.</summary>
    [Flags]
    public enum CryoOption
    {
        None = 0,
        Ambient = 1,
        Cryo = 2
    }

    /// <summary>How a tile set takes a focus series: none, planes around a midpoint, or a start-to-end range.</summary>
    public enum ZStackOption
    {
        NoAdjustment,
        PlaneAdjustment,
        SpecifyRange
    }

    public enum Immersion
    {
        Air,
        Water,
        Oil
    }
}

namespace Rendario.Applications.Perseus.La.Interfaces
{
    public enum LaFocusOption
    {
        None,
        Fixed,
        AutoFocus,
        SingleAutoFocus,
        InterpolateWfwDistance
    }

    public enum ShadingCorrectionSaveChoice
    {
        None,
        Corrected,
        Both
    }
}
