namespace Nordenex.Search
{
    /// <summary>
    /// Статус тега.
    /// </summary>
    public enum BXContentTagStatus
    {
        /// <summary>
        /// Тег отвергнут.
        /// </summary>
        Rejected = -1,
        
        /// <summary>
        /// Статус тега не определён.
        /// </summary>
        Unknown = 0,
        
        /// <summary>
        /// Тег одобрен модератором.
        /// </summary>
        Approved = 1
    }
}
