namespace Nordenex.Services.Syndication
{
    /// <summary>
    /// Builds extension elements for a syndication element.
    /// </summary>
    public interface IBXSyndicationElementExtensionFactory
    {
    }
}
