/*
 * Outcomes of checking a file: ok, required, not found, unreadable.
 */
namespace Lorlara.PowerAssist.Contracts.Data.Enums;

public enum FileAccessValidationTypes
{
    FileOk,
    FileRequired,
    FileNotFound,
    FileCannotBeRead
}
