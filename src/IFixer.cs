namespace Diagnostics
{
    /// <summary>
    /// The type of Providers.Fixers. Nothing calls a member of it yet.
    /// </summary>
    interface IFixer
    {
    }
}
