/*
 * Six combine kinds, covering addition, multiplication and both operand orders.
 */
namespace Assets.Scripts.Scenes.ArCon {
    public enum NumberSetCombineKind {
        Add,
        RightSubtract,
        LeftSubtract,
        Multiply,
        RightDivide,
        LeftDivide,
    }
}
