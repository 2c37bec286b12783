/*
 * Reports the pointer as never coarse: IsCoarse is a constant false.
 */
namespace Assets.Scripts.Scenes.ArCon
{
    public static class WebGlPointer
    {
        public static bool IsCoarse => false;
    }
}
