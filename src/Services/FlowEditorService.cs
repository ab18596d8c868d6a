/*
 * Holds the editor's current flow project and drives debug runs against it. The create, load and
 * open methods replace CurrentProject and then raise ProjectChanged. The create and load paths
 * also initialize variables and fill in a default directory first. Saving goes through the storage
 * service and adopts the saved project only on success. The run methods check the operation gate,
 * hand the current project to the project host, publish a FlowRunStartingEvent and then call the
 * flow system, so the host receives the current project again on every run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Events;
using BRAVANIA.Flow.Models;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Flow.Editor.Services
{
    /// <summary>流程编辑器服务：持有当前工程状态并编排调试运行。</summary>
    [Singleton]
    public class FlowEditorService
    {
        private readonly IFlowProjectHost _projectHost;
        private readonly IFlowProjectStorageService _projectStorage;
        private readonly IFlowSystem _flow;
        private readonly ILogService _logger;
        private readonly IFlowStoragePathService _flowStoragePathService;
        private readonly IEventAggregator _eventBus;
        private readonly IOperationGate _operationPolicy;
        private readonly IReadOnlyList<IFlowProjectTemplateProvider> _projectTemplates;

        public FlowEditorService(IFlowProjectHost projectHost,
            IFlowProjectStorageService projectStorage,
            IFlowSystem flow, ILogService logger, IFlowStoragePathService flowStoragePathService,
            IEventAggregator eventBus, IOperationGate operationPolicy,
            IEnumerable<IFlowProjectTemplateProvider> projectTemplates)
        {
            _projectHost = projectHost ?? throw new ArgumentNullException(nameof(projectHost));
            _projectStorage = projectStorage ?? throw new ArgumentNullException(nameof(projectStorage));
            _flow = flow ?? throw new ArgumentNullException(nameof(flow));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _flowStoragePathService = flowStoragePathService ?? throw new ArgumentNullException(nameof(flowStoragePathService));
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
            _operationPolicy = operationPolicy ?? throw new ArgumentNullException(nameof(operationPolicy));
            // Providers are sorted by Order once, here. The sorted copy is both what
            // GetAvailableProjectTemplates returns and what template lookup searches, so among
            // providers with the same MachineTypeId the one with the lowest Order is found first.
            _projectTemplates = (projectTemplates ?? throw new ArgumentNullException(nameof(projectTemplates)))
                .OrderBy(p => p.Order)
                .ToList();
        }

        /// <summary>
        /// Null until a project is created, loaded, opened or saved. The run methods and the
        /// parameterless save check for null before using it.
        /// </summary>
        public FlowProject CurrentProject { get; private set; }
        /// <summary>
        /// Read through to the project host on each access.
        /// </summary>
        public string LastSaveError => _projectHost.LastSaveError;

        /// <summary>
        /// Raised after CurrentProject has been replaced, with the new project as argument. Saving
        /// replaces CurrentProject without raising it.
        /// </summary>
        public event Action<FlowProject> ProjectChanged;

        public async Task<bool> NewProjectAsync(string projectName = null, CancellationToken ct = default)
        {
            CurrentProject = CreateDefaultProject(projectName);
            CurrentProject.InitializeVariables();
            // Only an empty path is filled in. For example, a project named "Demo" gets the path
            // service's project directory for "Demo".
            EnsureProjectPath(CurrentProject);
            // Awaiting a completed task continues synchronously, so the event and log below run
            // before the returned task completes.
            await Task.CompletedTask.ConfigureAwait(false);
            ProjectChanged?.Invoke(CurrentProject);
            _logger.Info($"新建流程工程: {CurrentProject.Name} -> {CurrentProject.Path}");
            return true;
        }

        public IReadOnlyList<IFlowProjectTemplateProvider> GetAvailableProjectTemplates() => _projectTemplates;

        /// <summary>
        /// Template ids are matched against MachineTypeId, ignoring case. An unknown id logs a
        /// warning, returns false and leaves CurrentProject unchanged.
        /// </summary>
        public async Task<bool> NewProjectFromTemplateAsync(string templateId, CancellationToken ct = default)
        {
            var provider = _projectTemplates
                .FirstOrDefault(p => string.Equals(p.MachineTypeId, templateId, StringComparison.OrdinalIgnoreCase));
            if (provider is null)
            {
                _logger.Warn($"未找到项目模板: {templateId}");
                return false;
            }

            CurrentProject = provider.CreateDefaultProject();
            CurrentProject.InitializeVariables();
            // A MachineTypeId set by the provider's project is kept. Only a null or empty id is
            // replaced by the provider's own id.
            if (string.IsNullOrEmpty(CurrentProject.MachineTypeId))
                CurrentProject.MachineTypeId = provider.MachineTypeId;
            EnsureProjectPath(CurrentProject);
            await Task.CompletedTask.ConfigureAwait(false);
            ProjectChanged?.Invoke(CurrentProject);
            _logger.Info($"从项目模板创建项目: [{provider.MachineTypeName}] {CurrentProject.Name}");
            return true;
        }

        /// <summary>
        /// Adopts an in-memory project without touching storage. A null project returns false and
        /// keeps the previous project.
        /// </summary>
        public async Task<bool> LoadProjectAsync(FlowProject project, CancellationToken ct = default)
        {
            if (project == null) return false;
            CurrentProject = project;
            CurrentProject.InitializeVariables();
            EnsureProjectPath(CurrentProject);
            await Task.CompletedTask.ConfigureAwait(false);
            ProjectChanged?.Invoke(CurrentProject);
            _logger.Info($"加载流程工程: {CurrentProject.Name}");
            return true;
        }

        /// <summary>
        /// Cancellation is checked only before the storage load. The opened project is not
        /// variable-initialized or given a default path here.
        /// </summary>
        public async Task<bool> OpenProjectAsync(string path, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var project = _projectStorage.LoadProject(path);
            // A null result from storage returns false, keeps the previous project and raises
            // nothing.
            if (project == null) return false;
            CurrentProject = project;
            ProjectChanged?.Invoke(CurrentProject);
            return CurrentProject != null;
        }

        /// <summary>
        /// With no project open, returns a completed false task instead of calling storage.
        /// </summary>
        public Task<bool> SaveProjectAsync(string path = null, CancellationToken ct = default)
        {
            if (CurrentProject == null) return Task.FromResult(false);
            return SaveProjectAsync(CurrentProject, path, ct);
        }

        public async Task<bool> SaveProjectAsync(FlowProject project, string path = null, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // A null path is passed on to storage unchanged. CurrentProject switches to the saved
            // project only after storage reports success.
            if (!_projectStorage.SaveProject(project, path)) return false;
            CurrentProject = project;
            return true;
        }

        /// <summary>
        /// A missing project or a null request returns a failed result and logs a warning. Neither
        /// case reaches the operation gate.
        /// </summary>
        public async Task<FlowResult> RunAsync(FlowRunRequest request, CancellationToken ct = default)
        {
            if (CurrentProject == null)
            {
                _logger.Warn("当前未打开流程工程，无法执行调试。");
                return FlowResult.Fail("当前未打开流程工程，无法执行调试。");
            }

            if (request == null)
            {
                _logger.Warn("流程调试请求为空。");
                return FlowResult.Fail("流程调试请求为空。");
            }

            // EnsureDebugRunAllowed returns nothing, so a refused run can stop this method only by
            // throwing.
            EnsureDebugRunAllowed();
            // If the host cannot load the project, this returns before the start event is
            // published. Subscribers therefore see no FlowRunStartingEvent for a run that never
            // began.
            if (!await _projectHost.LoadProjectAsync(CurrentProject, ct).ConfigureAwait(false))
            {
                var message = $"当前流程工程“{CurrentProject.Name}”无法装载，调试未启动。";
                _logger.Warn(message);
                return FlowResult.Fail(message);
            }

            _eventBus.GetEvent<PubSubEvent<FlowRunStartingEvent>>()
                     .Publish(new FlowRunStartingEvent(request));
            var result = await _flow.RunAsync(request, ct).ConfigureAwait(false);
            if (!result.Success)
            {
                // Error is preferred; Message is used when Error is null, empty or whitespace. The
                // failed result is still returned unchanged.
                var reason = string.IsNullOrWhiteSpace(result.Error) ? result.Message : result.Error;
                // FlowId prints as 32 hex digits in hyphenated D form. A request without a
                // StartNodeId prints "-".
                _logger.Warn($"流程调试请求失败: mode={request.Mode}, flow={request.FlowId:D}, node={request.StartNodeId?.ToString("D") ?? "-"}, reason={reason}");
            }

            return result;
        }

        /// <summary>
        /// 将工程中全部类别为 Auto 的流程作为一批按顺序执行。
        /// </summary>
        public async Task<FlowResult> RunAllAsync(CancellationToken ct = default)
        {
            // Unlike RunAsync, these early failures return without logging a warning.
            if (CurrentProject == null)
                return FlowResult.Fail("流程未启动：未打开流程工程。");

            EnsureDebugRunAllowed();
            if (!await _projectHost.LoadProjectAsync(CurrentProject, ct).ConfigureAwait(false))
            {
                return FlowResult.Fail($"当前流程工程“{CurrentProject.Name}”无法装载，调试未启动。");
            }

            // ToList snapshots the Auto flow ids in the order the project yields them, so later
            // edits to the project do not change this batch. With no Auto flows, the run fails
            // before anything is published.
            var autoFlowIds = CurrentProject.GetFlowIdsByCategory(FlowCategory.Auto).ToList();
            if (autoFlowIds.Count == 0)
                return FlowResult.Fail("流程未启动：工程中没有自动流程。");

            try
            {
                // Only FlowIds and Sequential mode are set; every other request field keeps its
                // default.
                var batchRequest = new FlowRunRequest
                {
                    FlowIds = autoFlowIds,
                    BatchMode = FlowBatchExecutionMode.Sequential,
                };
                _eventBus.GetEvent<PubSubEvent<FlowRunStartingEvent>>()
                         .Publish(new FlowRunStartingEvent(batchRequest));
                var batch = await _flow.RunBatchAsync(batchRequest, ct).ConfigureAwait(false);
                // Total time is the sum of the per-item times. For example, items of 120 ms and 80
                // ms report 200 ms.
                var totalElapsedMs = batch.Items.Sum(item => item.Result.ElapsedMs);
                // On success the message reports batch.Items.Count, so three items give the
                // completion text for 3 flows. On failure, the batch's Message and Error are
                // passed through.
                return new FlowResult
                {
                    Success = batch.Success,
                    Message = batch.Success ? $"全部 {batch.Items.Count} 条自动流程已完成。" : batch.Message,
                    Error = batch.Success ? null : batch.Error,
                    ElapsedMs = totalElapsedMs,
                };
            }
            catch (OperationCanceledException)
            {
                // Only cancellation becomes a failed result; other exceptions from the batch
                // propagate. Cancellation during the host load above happens outside this try and
                // is not caught.
                return FlowResult.Fail("流程执行被取消。");
            }
        }

        /// <summary>
        /// Asks the operation gate whether a UI-sourced RunFlow command may execute.
        /// </summary>
        private void EnsureDebugRunAllowed()
        {
            _operationPolicy.EnsureCanExecute(
                OperationCommand.RunFlow,
                CommandSource.Ui);
        }

        /// <summary>
        /// Pause, resume and stop go straight to the flow system, with no project check, gate check
        /// or event.
        /// </summary>
        public Task PauseAsync() => _flow.PauseAsync();
        public Task ResumeAsync() => _flow.ResumeAsync();
        public Task StopAsync() => _flow.StopAsync();

        private void EnsureProjectPath(FlowProject project)
        {
            // A non-blank path is kept, so loaded projects keep their existing path.
            if (!string.IsNullOrWhiteSpace(project.Path))
                return;

            // A blank name falls back to "NewProject". For example, a name of "  " resolves the
            // directory for "NewProject".
            var projectName = string.IsNullOrWhiteSpace(project.Name) ? "NewProject" : project.Name;
            project.Path = _flowStoragePathService.ProjectDir(projectName);
        }

        /// <summary>
        /// Builds a one-station project whose flow links the Start node's Out port to the End
        /// node's In port. The two fresh Guids are generated first so that the connection can refer
        /// to both nodes.
        /// </summary>
        private static FlowProject CreateDefaultProject(string projectName)
        {
            var startId = Guid.NewGuid();
            var endId = Guid.NewGuid();
            var mainFlow = new FlowDef
            {
                Name = "Main",
                Nodes = new List<FlowNodeData>
                {
                    new FlowNodeData { Id = startId, Name = "开始", NodeType = "Start", X = 120, Y = 120 },
                    new FlowNodeData { Id = endId, Name = "结束", NodeType = "End", X = 340, Y = 120 }
                },
                Connections = new List<FlowConnection>
                {
                    new FlowConnection { SourceNodeId = startId, SourcePort = "Out", TargetNodeId = endId, TargetPort = "In" }
                }
            };

            // Path is left unset here; NewProjectAsync fills it through EnsureProjectPath.
            return new FlowProject
            {
                Name = string.IsNullOrWhiteSpace(projectName) ? "NewProject" : projectName,
                MainFlowName = "Main",
                Stations = new List<FlowStation>
                {
                    new FlowStation
                    {
                        Name = "Station1",
                        Flows = new List<FlowDef> { mainFlow }
                    }
                }
            };
        }
    }
}
