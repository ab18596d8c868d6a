/*
 * Exposes the editor service through IFlowWorkspace by forwarding each member and keeping no state
 * of its own. Project state, the ProjectChanged event and runs go to FlowEditorService, so changes
 * made through either object show through the other. Loading a single flow goes to the project
 * host. Direct load and save go to the storage service, and path queries go to the path service.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Flow.Editor.Services
{
    /// <summary>
    /// 编辑器流程工作区实现。
    /// 编辑器服务负责工程状态，本类将其收敛为实现跨程序集的稳定工作区契约。
    /// </summary>
    [Singleton<IFlowWorkspace>]
    public sealed class FlowWorkspace : IFlowWorkspace
    {
        /// <summary>
        /// Owns CurrentProject. Every project-state member reads or changes it through this
        /// reference.
        /// </summary>
        private readonly FlowEditorService _editor;
        private readonly IFlowProjectHost _host;
        private readonly IFlowProjectStorageService _storage;
        private readonly IFlowStoragePathService _paths;

        public FlowWorkspace(
            FlowEditorService editor,
            IFlowProjectHost host,
            IFlowProjectStorageService storage,
            IFlowStoragePathService paths)
        {
            _editor = editor ?? throw new ArgumentNullException(nameof(editor));
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        }

        public FlowProject CurrentProject => _editor.CurrentProject;
        public string LastSaveError => _editor.LastSaveError;

        /// <summary>
        /// Handlers attach to the editor's own event. They therefore also fire for changes made by
        /// calling FlowEditorService directly, and removal must pass the same delegate that was
        /// added.
        /// </summary>
        public event Action<FlowProject> ProjectChanged
        {
            add { _editor.ProjectChanged += value; }
            remove { _editor.ProjectChanged -= value; }
        }

        public Task<bool> NewProjectAsync(string projectName = null, CancellationToken ct = default)
            => _editor.NewProjectAsync(projectName, ct);

        public Task<bool> NewProjectFromTemplateAsync(string templateId, CancellationToken ct = default)
            => _editor.NewProjectFromTemplateAsync(templateId, ct);

        public IReadOnlyList<IFlowProjectTemplateProvider> GetAvailableProjectTemplates()
            => _editor.GetAvailableProjectTemplates();

        public Task<bool> LoadProjectAsync(FlowProject project, CancellationToken ct = default)
            => _editor.LoadProjectAsync(project, ct);

        public Task<bool> OpenProjectAsync(string path, CancellationToken ct = default)
            => _editor.OpenProjectAsync(path, ct);

        /// <summary>
        /// Goes to the project host, not the editor, so it neither sets CurrentProject nor raises
        /// ProjectChanged.
        /// </summary>
        public Task<FlowProject> LoadFlowAsync(string path, CancellationToken ct = default)
            => _host.LoadFlowAsync(path, ct);

        /// <summary>
        /// Both SaveProjectAsync overloads go through the editor, which adopts the saved project on
        /// success.
        /// </summary>
        public Task<bool> SaveProjectAsync(string path = null, CancellationToken ct = default)
            => _editor.SaveProjectAsync(path, ct);

        public Task<bool> SaveProjectAsync(FlowProject project, string path = null, CancellationToken ct = default)
            => _editor.SaveProjectAsync(project, path, ct);

        /// <summary>
        /// These calls bypass the editor. LoadProject and SaveProject leave CurrentProject
        /// unchanged and raise no event, unlike OpenProjectAsync and SaveProjectAsync.
        /// </summary>
        public bool IsFolderProject(string path) => _storage.IsFolderProject(path);
        public FlowProject LoadProject(string path) => _storage.LoadProject(path);
        public bool SaveProject(FlowProject project, string projectDir = null)
            => _storage.SaveProject(project, projectDir);

        /// <summary>
        /// ProjectDir is the same path-service call that the editor uses to give a new project its
        /// default directory.
        /// </summary>
        public string ResolveRootPath() => _paths.ResolveRootPath();
        public string ProjectsDir() => _paths.ProjectsDir();
        public string ProjectDir(string projectName) => _paths.ProjectDir(projectName);
        public string ProjectIndexJson(string projectName) => _paths.ProjectIndexJson(projectName);
        public string FlowsDir(string projectName) => _paths.FlowsDir(projectName);
        public string FlowJson(string projectName, string flowName) => _paths.FlowJson(projectName, flowName);
        public string GlobalVariablesJson(string projectName) => _paths.GlobalVariablesJson(projectName);

        /// <summary>
        /// Runs keep the editor's checks: a current project is required, the operation gate is
        /// consulted, and the project is handed to the host first.
        /// </summary>
        public Task<FlowResult> RunAsync(FlowRunRequest request, CancellationToken ct = default)
            => _editor.RunAsync(request, ct);

        public Task<FlowResult> RunAllAsync(CancellationToken ct = default)
            => _editor.RunAllAsync(ct);

        public Task PauseAsync() => _editor.PauseAsync();
        public Task ResumeAsync() => _editor.ResumeAsync();
        public Task StopAsync() => _editor.StopAsync();
    }
}
