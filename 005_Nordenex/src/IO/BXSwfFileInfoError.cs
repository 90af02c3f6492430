namespace Nordenex.IO
{
    /// <summary>
    /// Outcome of reading an SWF file's header.
    /// </summary>
    public enum BXSwfFileInfoError
    {
        NoError,
        NotFound,
        GeneralOpeningError,
        GeneralReadingError,
        UnknownSignature,
        Success = NoError
    }
}
