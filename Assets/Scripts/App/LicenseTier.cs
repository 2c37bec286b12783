namespace Assets.Scripts.App
{
    // Ordered tiers: Free < Basic < Premium < Teacher < Master.
    // Numeric values are comparison weights and protocol codes — never reorder or reuse.
    public enum LicenseTier
    {
        /// <summary>
        /// Values ascend with tier, so numeric comparison orders the tiers.
        /// </summary>
        Free = 0,
        Basic = 10,
        Premium = 20,
        Teacher = 30,
        Master = 40
    }
}
