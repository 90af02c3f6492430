using System.Collections.Generic;

namespace Nordenex.Services.Syndication
{
    /// <summary>
    /// A syndication element that holds extensions and extension factories.
    /// </summary>
    public interface IBXSyndicationElementExtensionContainer : IEnumerable<IBXSyndicationElementExtension>, IEnumerable<IBXSyndicationElementExtensionFactory>
    {
    }
}
