namespace Nordenex.Search
{
    /// <summary>
    /// Поля в таблице результатов поиска.
    /// </summary>
    public enum BXSearchField
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        Id,
        /// <summary>
        /// Дата контента
        /// </summary>
        ContentDate,
        /// <summary>
        /// Идентификатор модуля.
        /// </summary>
        ModuleId,
        /// <summary>
        /// Группа элемента.
        /// </summary>
        ItemGroup,
        /// <summary>
        /// Идентификатор элемента.
        /// </summary>
        ItemId,
        /// <summary>
        /// Заголовок
        /// </summary>
        Title,
        /// <summary>
        /// Тело искомого материала.
        /// </summary>
        Body,
        /// <summary>
        /// Дата начала
        /// </summary>
        DateFrom,
        /// <summary>
        /// Дата окончания
        /// </summary>
        DateTo,
        /// <summary>
        /// Дополнительный параметр
        /// </summary>
        Param1,
        /// <summary>
        /// Дополнительный параметр 2.
        /// </summary>
        Param2
    }
}
