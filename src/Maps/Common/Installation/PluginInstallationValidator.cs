/*
 * Decides whether the program runs on a microscope PC by asking an injected IConditionResolver,
 * with nothing cached between calls. The extension methods run the caller's action on only one
 * side of that answer, so each call evaluates the condition again.
 */
using System;

namespace Maps.Common.Installation
{
    public static class PluginInstallationValidatorExtensions
    {
        public static void WhenIsMicroscopePc(this IPluginInstallationValidator installationValidator, Action action)
        {
            if (installationValidator.IsMicroscopePc())
            {
                action.Invoke();
            }
        }
        public static void WhenIsNotMicroscopePc(this IPluginInstallationValidator installationValidator, Action action)
        {
            if (!installationValidator.IsMicroscopePc())
            {
                action.Invoke();
            }
        }
    }
    public sealed class PluginInstallationValidator : IPluginInstallationValidator
    {
        private readonly IConditionResolver conditionResolver;

        public PluginInstallationValidator(IConditionResolver conditionResolver)
        {
            this.conditionResolver = conditionResolver;
        }

        public bool IsMicroscopePc()
        {
            return conditionResolver.Resolve();
        }
    }
}
