namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The owner of the lists, handed in by the host program.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
