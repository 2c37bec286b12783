/*
 * Four number set kinds: Integers, Cyclic, Permutation and DirectSum.
 */
namespace Assets.Scripts.Scenes.ArCon {
    public enum NumberSetKind {
        Integers,
        Cyclic,
        Permutation,
        DirectSum,
    }
}
