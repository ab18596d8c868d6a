// Stand-in for the host program: its log, storage paths, project storage, flow runtime (no device
// driven), operation gate and template providers, and the start that loads a plug-in's modules.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;

namespace StandInHost
{
    /// <summary>宿主启动：注册宿主服务，加载插件程序集中标记 [AutoRegister] 的模块。</summary>
    public static class HostStart
    {
        public static IContainerExtension Start(string rootPath, Assembly pluginAssembly,
            params IFlowProjectTemplateProvider[] templates)
        {
            var services = new ServiceCollection();
            services.AddSingleton<ILogService, ConsoleLogService>();
            services.AddSingleton<IFlowStoragePathService>(new StoragePathService(rootPath));
            services.AddSingleton<ProjectStore>();
            services.AddSingletonAlias<IFlowProjectHost, ProjectStore>();
            services.AddSingletonAlias<IFlowProjectStorageService, ProjectStore>();
            services.AddSingleton<FlowRuntime>();
            services.AddSingletonAlias<IFlowSystem, FlowRuntime>();
            services.AddSingleton<OperationGate>();
            services.AddSingletonAlias<IOperationGate, OperationGate>();
            services.AddSingleton<IEventAggregator, EventAggregator>();
            foreach (var template in templates)
                services.AddSingleton(template);

            var container = new ServiceProviderContainer();
            container.Populate(services);
            var modules = pluginAssembly.GetTypes()
                .Where(type => typeof(IModule).IsAssignableFrom(type) && type.IsDefined(typeof(AutoRegisterAttribute)))
                .Select(type => (IModule)Activator.CreateInstance(type))
                .ToList();
            foreach (var module in modules)
                module.RegisterTypes(container);
            foreach (var module in modules)
                module.OnInitialized(container);
            return container;
        }
    }

    public sealed class ConsoleLogService : ILogService
    {
        public void Info(string message) => Console.WriteLine($"[INFO] {message}");
        public void Warn(string message) => Console.WriteLine($"[WARN] {message}");
    }

    /// <summary>启动时给定根目录下的存储路径。</summary>
    public sealed class StoragePathService : IFlowStoragePathService
    {
        private readonly string _root;

        public StoragePathService(string rootPath)
        {
            _root = Path.GetFullPath(rootPath);
        }

        public string ResolveRootPath() => _root;
        public string ProjectsDir() => Path.Combine(_root, "Projects");
        public string ProjectDir(string projectName) => Path.Combine(ProjectsDir(), projectName);
        public string ProjectIndexJson(string projectName) => Path.Combine(ProjectDir(projectName), ProjectStore.IndexFileName);
        public string FlowsDir(string projectName) => Path.Combine(ProjectDir(projectName), "Flows");
        public string FlowJson(string projectName, string flowName) => Path.Combine(FlowsDir(projectName), flowName + ".json");
        public string GlobalVariablesJson(string projectName) => Path.Combine(ProjectDir(projectName), "variables.json");
    }

    /// <summary>以 JSON 读写工程，并装载流程运行时执行的工程。</summary>
    public sealed class ProjectStore : IFlowProjectHost, IFlowProjectStorageService
    {
        public const string IndexFileName = "project.json";

        public string LastSaveError { get; private set; }

        /// <summary>流程运行时执行的工程。</summary>
        public FlowProject LoadedProject { get; private set; }

        public bool IsFolderProject(string path) => File.Exists(Path.Combine(path, IndexFileName));

        public FlowProject LoadProject(string path)
        {
            var file = Directory.Exists(path) ? Path.Combine(path, IndexFileName) : path;
            if (!File.Exists(file)) return null;
            var project = JsonSerializer.Deserialize<FlowProject>(File.ReadAllText(file));
            project.Path = Path.GetDirectoryName(Path.GetFullPath(file));
            return project;
        }

        public bool SaveProject(FlowProject project, string projectDir = null)
        {
            var dir = projectDir ?? project.Path;
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, IndexFileName), JsonSerializer.Serialize(project));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LastSaveError = ex.Message;
                return false;
            }

            LastSaveError = null;
            project.Path = dir;
            return true;
        }

        public Task<bool> LoadProjectAsync(FlowProject project, CancellationToken ct = default)
        {
            if (!project.AllFlows.Any()) return Task.FromResult(false);
            LoadedProject = project;
            return Task.FromResult(true);
        }

        public Task<FlowProject> LoadFlowAsync(string path, CancellationToken ct = default)
            => Task.FromResult(LoadProject(path));
    }

    public enum FlowRuntimeState
    {
        Idle,
        Running,
        Paused,
        Stopped,
    }

    /// <summary>运行已装载工程中的流程；不驱动任何设备。</summary>
    public sealed class FlowRuntime : IFlowSystem
    {
        private readonly ProjectStore _store;

        public FlowRuntime(ProjectStore store)
        {
            _store = store;
        }

        public FlowRuntimeState State { get; private set; }

        public Task<FlowResult> RunAsync(FlowRunRequest request, CancellationToken ct = default)
        {
            var watch = Stopwatch.StartNew();
            var flow = _store.LoadedProject?.AllFlows.FirstOrDefault(f => f.Id == request.FlowId);
            if (flow == null)
                return Task.FromResult(FlowResult.Fail($"未找到流程: {request.FlowId:D}"));
            return Task.FromResult(new FlowResult
            {
                Success = true,
                Message = $"流程“{flow.Name}”已完成，用时 {watch.ElapsedMilliseconds} ms。",
                ElapsedMs = watch.ElapsedMilliseconds,
            });
        }

        public async Task<FlowBatchResult> RunBatchAsync(FlowRunRequest request, CancellationToken ct = default)
        {
            var batch = new FlowBatchResult { Success = true };
            foreach (var flowId in request.FlowIds)
            {
                ct.ThrowIfCancellationRequested();
                var result = await RunAsync(new FlowRunRequest { Mode = request.Mode, FlowId = flowId }, ct).ConfigureAwait(false);
                batch.Items.Add(new FlowBatchItemResult { Result = result });
                if (!result.Success)
                {
                    batch.Success = false;
                    batch.Message = result.Message;
                    batch.Error = result.Error;
                    return batch;
                }
            }

            batch.Message = $"{batch.Items.Count} 条流程已完成。";
            return batch;
        }

        public Task PauseAsync() => SetState(FlowRuntimeState.Paused);
        public Task ResumeAsync() => SetState(FlowRuntimeState.Running);
        public Task StopAsync() => SetState(FlowRuntimeState.Stopped);

        private Task SetState(FlowRuntimeState state)
        {
            State = state;
            return Task.CompletedTask;
        }
    }

    /// <summary>允许除宿主标记为禁止之外的全部命令。</summary>
    public sealed class OperationGate : IOperationGate
    {
        public HashSet<OperationCommand> Denied { get; } = new HashSet<OperationCommand>();

        public void EnsureCanExecute(OperationCommand command, CommandSource source)
        {
            if (Denied.Contains(command))
                throw new InvalidOperationException($"当前不允许执行操作: {command} (来源: {source})");
        }
    }

    /// <summary>按机型给出默认工程：一个工站，一条自动流程，开始连到结束。</summary>
    public sealed class TemplateProvider : IFlowProjectTemplateProvider
    {
        public TemplateProvider(string machineTypeId, string machineTypeName, int order)
        {
            MachineTypeId = machineTypeId;
            MachineTypeName = machineTypeName;
            Order = order;
        }

        public int Order { get; }
        public string MachineTypeId { get; }
        public string MachineTypeName { get; }

        public FlowProject CreateDefaultProject()
        {
            var start = new FlowNodeData { Id = Guid.NewGuid(), Name = "开始", NodeType = "Start" };
            var end = new FlowNodeData { Id = Guid.NewGuid(), Name = "结束", NodeType = "End" };
            var flow = new FlowDef
            {
                Name = "Main",
                Category = FlowCategory.Auto,
                Nodes = new List<FlowNodeData> { start, end },
                Connections = new List<FlowConnection>
                {
                    new FlowConnection { SourceNodeId = start.Id, SourcePort = "Out", TargetNodeId = end.Id, TargetPort = "In" }
                }
            };
            return new FlowProject
            {
                Name = MachineTypeName,
                MainFlowName = flow.Name,
                Stations = new List<FlowStation> { new FlowStation { Name = "Station1", Flows = new List<FlowDef> { flow } } }
            };
        }
    }
}
