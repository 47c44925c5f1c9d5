/*
 * Wraps the rest of the ASP.NET Core request pipeline and turns any exception it throws into a
 * PowerAssistError, serialized as indented JSON into the response. Validation failures become 400
 * responses and every other exception becomes a 500.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Lorlara.PowerAssist.Contracts.Data.Error;
using Lorlara.PowerAssist.MonitoringService.Validation;

namespace Lorlara.PowerAssist.MonitoringService.ErrorHandling;

public class ExceptionMiddleware
{
	private readonly RequestDelegate _next;

	public ExceptionMiddleware(RequestDelegate next)
	{
		_next = next;
	}
	
	public async Task Invoke(HttpContext context)
	{
		try
		{
			await _next(context);
		}
		catch (Exception e)
		{
			PowerAssistError powerAssistError;
				
			// Matching uses exact runtime types, so a subclass of either validation exception
			// falls through to the 500 branch.
			if (e.GetType() == typeof(PropertyValidationException))
			{
				powerAssistError = new PowerAssistError(400, e.ToString(), null);
			}
			else if (e.GetType() == typeof(ValidationException))
			{
				var ex = (ValidationException) e;
				// FluentValidation failures are reshaped into per-property items: a null attempted
				// value becomes an empty string and single quotes are stripped from messages.
				var propertyValidationException = new PropertyValidationException("Property Validation Failure")
				{
					FailureItems = ex.Errors.Select(vf =>
						new PropertyValidationFailureItem()
						{
							AttemptedValue = vf.AttemptedValue == null ? "" : vf.AttemptedValue.ToString(), 
							ErrorMessage = vf.ErrorMessage.Replace("'", ""), 
							PropertyName = vf.PropertyName
						}).ToList()
				};
					
				powerAssistError = new PowerAssistError(400, propertyValidationException.Message, propertyValidationException.ToString());
					
			}
			else
			{
				// Falls back to the exception type name when the message is null or empty, so the
				// error always carries some text.
				var msg = string.IsNullOrEmpty(e.Message)? e.GetType().Name : e.Message;
				powerAssistError = new PowerAssistError(500, msg, e.ToString());
			}

			// Status code and content type must be set before the body is written, because headers
			// go out once the body starts.
			context.Response.StatusCode = powerAssistError.ErrorCode;
			context.Response.ContentType = "application/json";
			await context.Response.WriteAsync(JsonSerializer.Serialize(powerAssistError, new JsonSerializerOptions
			{
				WriteIndented = true,
			}));
		}
	}
}
