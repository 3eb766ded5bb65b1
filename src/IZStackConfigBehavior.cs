/*
 * Validation contract for z-stack editing: one validate call per field, plus spacing and plane
 * checks that return validity and an error message.
 */
namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public interface IZStackConfigBehavior
    {
        void ValidatePlanes();

        void ValidateFocusStart();

        void ValidateFocusEnd();

        void ValidateFocusMidpoint();

        void ValidateSpacing();

        bool IsSpacingValid(out string errorMessage);

        bool IsPlanesValid(out string errorMessage);
    }
}
