namespace CyteVo.Licensing
{
    /// <summary>
    /// The licence states: licensed, in the trial period, expired, or invalid.
    /// </summary>
    internal enum LicState { Licensed, Trial, Expired, Invalid }
}
