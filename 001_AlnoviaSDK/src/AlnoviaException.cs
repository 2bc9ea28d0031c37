namespace Alnovia.SDK;

public sealed class AlnoviaException : Exception
{
    public AlnoviaException(int result, string message, int apiCode = 0, int httpStatus = 0) : base(message)
    {
        // Native result codes without a matching enum value map to InternalError, while Result
        // keeps the raw number.
        Code = Enum.IsDefined(typeof(AlnoviaErrorCode), result) ? (AlnoviaErrorCode)result : AlnoviaErrorCode.InternalError;
        Result = result;
        ApiCode = apiCode;
        HttpStatus = httpStatus;
    }
    /// <summary>
    /// ApiCode and HttpStatus default to 0 when the failure has no service or HTTP detail.
    /// </summary>
    public AlnoviaException(AlnoviaErrorCode code, string message, int apiCode = 0, int httpStatus = 0) : this((int)code, message, apiCode, httpStatus) { }
    public AlnoviaErrorCode Code { get; }
    public int Result { get; }
    public int ApiCode { get; }
    public int HttpStatus { get; }
}
