/*
 * Carries an error code, message and details. ToString joins them as code:message, then CRLF, then
 * details, so (5, "Bad", "x") gives "5:Bad\r\nx".
 */
namespace Lorlara.PowerAssist.Contracts.Data.Error;

public class PowerAssistError
{
    public int ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
    public string ErrorDetails { get; set; }

    public PowerAssistError(int errorCode, string errorMessage, string errorDetails)
    {
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
        ErrorDetails = errorDetails;
    }

    public override string ToString()
    {
        return $"{ErrorCode}:{ErrorMessage}\r\n{ErrorDetails}";
    }
}
