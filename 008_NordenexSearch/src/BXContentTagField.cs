namespace Nordenex.Search
{
    /// <summary>
    /// Поля тегов.
    /// </summary>
    public enum BXContentTagField
    {
        /// <summary>
        /// Идентификатор.
        /// </summary>
        Id,
        /// <summary>
        /// Строковое представление содержимого тега поиска.
        /// </summary>
        Name,
        /// <summary>
        /// Статус тега поиска.
        /// </summary>
        Status,
        /// <summary>
        /// Количество использований тега.
        /// </summary>
        TagCount,
        /// <summary>
        /// Дата последнего изменения тега.
        /// </summary>
        LastUpdate
    }
}
