// Stand-in for the host test executive (IDEA.TestExecutive.*): test method packages, step input
// and results, and the managers the host hands a package; only the members src/ and its host use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace IDEA.TestExecutive.Core.Models
{
    /// <summary>
    /// A step's parameters as the sequence gives them: name to text.
    /// </summary>
    public class StepExecutionInput
    {
        private readonly IReadOnlyDictionary<string, string> _parameters;

        public StepExecutionInput(IReadOnlyDictionary<string, string> parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// The parameter's text; null when it is absent and <paramref name="optional"/>, else a
        /// missing parameter throws.
        /// </summary>
        public string? GetStepParameterValue(string name, bool optional)
        {
            if (_parameters.TryGetValue(name, out string? value))
            {
                return value;
            }

            if (optional)
            {
                return null;
            }

            throw new KeyNotFoundException($"Step parameter '{name}' is missing.");
        }

        /// <summary>
        /// The parameter converted to T (invariant culture), or the default when it is absent; text
        /// that is not a T throws.
        /// </summary>
        public T GetStepParameterValueOrDefault<T>(string name, T defaultValue)
        {
            string? text = GetStepParameterValue(name, true);
            return text is null ? defaultValue : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class StepExecutionResult
    {
        public bool Passed { get; }

        public string Message { get; }

        private StepExecutionResult(bool passed, string message)
        {
            Passed = passed;
            Message = message;
        }

        public static StepExecutionResult CreatePassedResult(string message) => new StepExecutionResult(true, message);

        public static StepExecutionResult CreateFailedResult(string message) => new StepExecutionResult(false, message);
    }

    /// <summary>
    /// The services the host has opened, found by type.
    /// </summary>
    public class ServiceManager
    {
        private readonly List<object> _services = new List<object>();

        public void Register(object service)
        {
            _services.Add(service);
        }

        public T GetService<T>()
        {
            return _services.OfType<T>().FirstOrDefault()
                ?? throw new InvalidOperationException($"No service of type '{typeof(T).Name}' is registered.");
        }
    }

    /// <summary>
    /// The sequence's variables by name.
    /// </summary>
    public class VariableManager
    {
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();

        public IReadOnlyDictionary<string, string> Variables => _variables;

        public void AddVariable(string name, string value)
        {
            _variables[name] = value;
        }
    }
}

namespace IDEA.TestExecutive.Core.Models.Tests
{
    /// <summary>
    /// Base of a test method package; the host sets the nest and hands in its managers.
    /// </summary>
    public abstract class TestMethodPackageBase
    {
        public int Nest { get; set; }

        public ServiceManager ServiceManager { get; set; } = new ServiceManager();

        public VariableManager VariableManager { get; set; } = new VariableManager();

        public abstract TestPackageDescriptor GetTestMethodPackageDescriptor();
    }

    /// <summary>
    /// A package's type and instance, through which the host calls its steps by name.
    /// </summary>
    public class TestPackageDescriptor
    {
        public Type PackageType { get; }

        public TestMethodPackageBase Package { get; }

        public TestPackageDescriptor(Type packageType, TestMethodPackageBase package)
        {
            PackageType = packageType;
            Package = package;
        }

        /// <summary>
        /// Calls the public step method of that name that takes a StepExecutionInput and returns a
        /// StepExecutionResult.
        /// </summary>
        public StepExecutionResult RunStep(string stepName, StepExecutionInput input)
        {
            MethodInfo? step = PackageType.GetMethod(stepName, new[] { typeof(StepExecutionInput) });
            if (step is null || step.ReturnType != typeof(StepExecutionResult))
            {
                throw new MissingMethodException(PackageType.FullName, stepName);
            }

            return (StepExecutionResult)step.Invoke(Package, new object[] { input })!;
        }
    }
}
