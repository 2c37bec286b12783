namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Preferred textual representation for finite-ring numbers.
    /// Cell values always remain the representative in [0; modulo).
    /// </summary>
    public enum NumberRepresentationPreference
    {
        /// <summary>
        /// Decimal is 0 and thus the default; explicit values, grouped by base.
        /// </summary>
        Decimal = 0,

        Base2 = 1,
        Base2C6 = 2,

        Base4 = 3,
        Base4C4 = 4,

        Base8 = 5,
        Base8C4 = 6,
        Base8C3S = 7,
        Base8C2 = 8,

        Base16 = 9,
        Base16C4 = 10,
        Base16C2 = 11
    }
}
