/*
 * Validates a shutdown configuration item with FluentValidation. Each numeric range is enforced
 * only for the shutdown type it belongs to, and an existing script file is required only when
 * scripted shutdown is enabled.
 */
using FluentValidation;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Configuration.Localization;
using System.IO;

namespace Lorlara.PowerAssist.Configuration.Validators
{
    public class ShutdownConfigValidator: AbstractValidator<ShutdownConfigItem>
    {
        public ShutdownConfigValidator()
        {
            // Messages are localized once, when the validator is constructed, so they use the
            // culture that is current at that moment.
            RuleFor(s => s.AfterXMinutes)
                .InclusiveBetween(1, 120)
                .When(s => s.ShutdownType == ShutdownType.AfterXMinutes)
                .WithMessage(LocalizerHelper.GetLocalizedStringNumberedParms("Service.Shutdown.Shutdown after X Minutes must be between {0} mins and {1} mins, inclusive", 1, 120));
            // The bounds passed to the message match the bounds checked, so the text shows 2 and
            // 99.
            RuleFor(s => s.BatteryCapacityPercent)
                .InclusiveBetween(2, 99)
                .When(s => s.ShutdownType == ShutdownType.BatteryCapacity)
                .WithMessage(LocalizerHelper.GetLocalizedStringNumberedParms("Service.Shutdown.Battery Capacity Percent must be between {0}% and {1}%, inclusive", 2, 99));
            RuleFor(s => s.BatteryTimeRemainingMinutes)
                .InclusiveBetween(2, 120)
                .When(s => s.ShutdownType == ShutdownType.BatteryTimeRemaining)
                .WithMessage(LocalizerHelper.GetLocalizedStringNumberedParms("Service.Shutdown.Battery Time Remaining must be between {0} mins and {1} mins, inclusive", 2, 120));
            // The When condition covers both NotEmpty and Must, but WithMessage sets the text only
            // for the Must check, so an empty path reports FluentValidation's default message.
            RuleFor(s => s.ScriptedShutdownFilePath)
                .NotEmpty()
                .Must(File.Exists)
                .When(s => s.EnableScriptedShutdown)
                .WithMessage(LocalizerHelper.GetLocalizedString("Service.Shutdown.ScriptShutdownfile must exist"));
        }
    }
}
