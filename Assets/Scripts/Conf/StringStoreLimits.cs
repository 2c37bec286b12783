/*
 * Fixed caps on path depth, JSON nesting, tree visits and JSON token reads.
 */
namespace Assets.Scripts.Conf
{
    public static class StringStoreLimits
    {
        public const int MaxPathDepth = 20;
        public const int MaxJsonNestingDepth = 76;
        public const int MaxTreeVisitCount = 10000;
        public const int MaxJsonTokenReads = 500000;
    }
}
