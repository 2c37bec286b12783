namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Per-field math semantics. Determines how cell values and all results are mapped
    /// onto the result window and which intermediate facts a propagator may assume.
    /// <para>AllIntegers: ordinary Z; the legacy behavior and the default for new files.</para>
    /// <para>NonNegative: values are natural numbers including zero; subtraction("diff")
    /// saturates at zero. Intermediate evaluation must never go below zero.</para>
    /// <para>PositiveOnly: values are nonzero natural numbers (zero is not allowed);
    /// subtraction saturates at one.</para>
    /// </summary>
    public enum NumberSignMode
    {
        /// <summary>
        /// No explicit values: members are 0, 1, 2 by order, so AllIntegers is the default and
        /// inserting a member shifts the rest.
        /// </summary>
        AllIntegers,
        NonNegative,
        PositiveOnly
    }
}
