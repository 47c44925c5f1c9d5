/*
 * Copies an exception's full type name, message and ToString text into settable strings; the
 * parameterless constructor or a null exception leaves all three null.
 */
using System;

namespace Lorlara.PowerAssist.CommonLib.Exceptions
{
  public class ExceptionInfo
  {
    public ExceptionInfo()
    {
    }

    public ExceptionInfo(Exception ex)
    {
      if (ex == null) return;
      Type = ex.GetType().FullName;
      Message = ex.Message;
      Details = ex.ToString();
    }

    public string Type { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
  }
}
