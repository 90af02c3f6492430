using Nordenex.DataLayer;

namespace Nordenex
{
    /// <summary>
    /// Коллекция доменов.
    /// </summary>
    public class BXSiteDomainCollection : BXEntityCollection<BXSiteDomain, BXSiteDomainCollection, BXSiteDomain.Scheme>
    {
        /// <summary>
        /// Создает объект коллекции доменов.
        /// </summary>
        public BXSiteDomainCollection()
            : base()
        {
        }

        /// <summary>
        /// Создает объект коллекции доменов.
        /// </summary>
        /// <param name="list">Список объектов домена.</param>
        public BXSiteDomainCollection(System.Collections.Generic.List<BXSiteDomain> list)
            : base(list)
        {
        }
    }
}
