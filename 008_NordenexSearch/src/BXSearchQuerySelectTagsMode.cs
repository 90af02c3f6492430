namespace Nordenex.Search
{
    /// <summary>
    /// Условия выборки связей результатов поиска и тегов.
    /// </summary>
    public enum BXSearchQuerySelectTagsMode
    {
        /// <summary>
        /// Не выбирать теги.
        /// </summary>
        None = 0,

        /// <summary>
        /// Выбирать подтверждённые теги.
        /// </summary>
        Approved = 1,

        /// <summary>
        /// Выбирать все теги, кроме отвергнутых.
        /// </summary>
        NotRejected = 2,

        /// <summary>
        /// Выбирать все теги.
        /// </summary>
        All = 3
    }
}
