namespace Nordenex.Services.Syndication
{
    /// <summary>
    /// An extension element carried by a syndication element.
    /// </summary>
    public interface IBXSyndicationElementExtension
    {
    }
}
