/*
 * Three targeting modes: value and position, position only, or value only.
 */
namespace Assets.Scripts.Conf {
    public enum TargetingMode {
        ValueAndPosition,
        PositionOnly,
        ValueOnly,
    }
}
