using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.Core.Models;
using Newtonsoft.Json;
using Serilog;
using SophiaManager.Descriptor;
using SophiaManager.Services;
using SophiaManager.Tests;

namespace SophiaManager.Example
{
    /// <summary>
    /// Does the test executive's part: loads the hardware configuration, opens the devices through
    /// <see cref="SophiaService"/> and runs the FlipbackSophia step of <see cref="SophiaTestMethods"/>.
    /// Usage: COM_PORT [Name=Value ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: COM_PORT [Name=Value ...]");
                return 2;
            }

            var service = new SophiaService();
            service.OpenDevices(LoadDescriptors(Path.Combine(AppContext.BaseDirectory, "hardware.json"), args[0]));
            var variables = new VariableManager();
            StepExecutionResult result = RunStep(service, variables, "FlipbackSophia", args.Skip(1));

            Console.WriteLine($"Step {(result.Passed ? "passed" : "failed")}: {result.Message}");
            foreach (var variable in variables.Variables)
            {
                Console.WriteLine($"{variable.Key} = \"{variable.Value}\"");
            }

            service.CloseDevices();
            Log.CloseAndFlush();
            return result.Passed ? 0 : 1;
        }

        /// <summary>
        /// Reads the saved descriptors and points each at the given COM port.
        /// </summary>
        public static List<SystemSophiaDescriptor> LoadDescriptors(string path, string comPort)
        {
            var saved = JsonConvert.DeserializeObject<List<HardwareSerializableDescriptor>>(File.ReadAllText(path))!;
            return saved.Select(savedDescriptor =>
            {
                savedDescriptor.Connection.COMPort = comPort;
                var descriptor = new SystemSophiaDescriptor(savedDescriptor);
                descriptor.UpdateEditableData();
                return descriptor;
            }).ToList();
        }

        /// <summary>
        /// Hands a package for nest 0 the service and the variables, and calls the step by name
        /// with Name=Value arguments as its parameters.
        /// </summary>
        public static StepExecutionResult RunStep(SophiaService service, VariableManager variables, string stepName, IEnumerable<string> stepArguments)
        {
            var serviceManager = new ServiceManager();
            serviceManager.Register(service);
            var package = new SophiaTestMethods { Nest = 0, ServiceManager = serviceManager, VariableManager = variables };
            var parameters = stepArguments.Select(argument => argument.Split('=', 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);
            return package.GetTestMethodPackageDescriptor().RunStep(stepName, new StepExecutionInput(parameters));
        }
    }
}
