/*
 * Three play field gesture states: None, Pinch and Pan.
 */
namespace Assets.Scripts.Scenes.ArCon {
    public enum PlayFieldGestureKind {
        None,
        Pinch,
        Pan,
    }
}
