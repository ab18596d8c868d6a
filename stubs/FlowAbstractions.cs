// Stand-in for the host's flow SDK contracts (BRAVANIA.Flow.Abstractions and its Metadata):
// only the members that the module calls and that FlowWorkspace offers.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Abstractions
{
    /// <summary>宿主的流程工程装载。</summary>
    public interface IFlowProjectHost
    {
        string LastSaveError { get; }
        Task<bool> LoadProjectAsync(FlowProject project, CancellationToken ct = default);
        Task<FlowProject> LoadFlowAsync(string path, CancellationToken ct = default);
    }

    /// <summary>流程工程的读写。</summary>
    public interface IFlowProjectStorageService
    {
        bool IsFolderProject(string path);
        FlowProject LoadProject(string path);
        bool SaveProject(FlowProject project, string projectDir = null);
    }

    /// <summary>流程存储路径。</summary>
    public interface IFlowStoragePathService
    {
        string ResolveRootPath();
        string ProjectsDir();
        string ProjectDir(string projectName);
        string ProjectIndexJson(string projectName);
        string FlowsDir(string projectName);
        string FlowJson(string projectName, string flowName);
        string GlobalVariablesJson(string projectName);
    }

    public interface IFlowSystem
    {
        Task<FlowResult> RunAsync(FlowRunRequest request, CancellationToken ct = default);
        Task<FlowBatchResult> RunBatchAsync(FlowRunRequest request, CancellationToken ct = default);
        Task PauseAsync();
        Task ResumeAsync();
        Task StopAsync();
    }

    /// <summary>按机型提供默认工程的项目模板。</summary>
    public interface IFlowProjectTemplateProvider
    {
        int Order { get; }
        string MachineTypeId { get; }
        string MachineTypeName { get; }
        FlowProject CreateDefaultProject();
    }

    /// <summary>跨程序集的流程工作区契约。</summary>
    public interface IFlowWorkspace : IFlowProjectStorageService, IFlowStoragePathService
    {
        FlowProject CurrentProject { get; }
        string LastSaveError { get; }
        event Action<FlowProject> ProjectChanged;
        Task<bool> NewProjectAsync(string projectName = null, CancellationToken ct = default);
        Task<bool> NewProjectFromTemplateAsync(string templateId, CancellationToken ct = default);
        IReadOnlyList<IFlowProjectTemplateProvider> GetAvailableProjectTemplates();
        Task<bool> LoadProjectAsync(FlowProject project, CancellationToken ct = default);
        Task<bool> OpenProjectAsync(string path, CancellationToken ct = default);
        Task<FlowProject> LoadFlowAsync(string path, CancellationToken ct = default);
        Task<bool> SaveProjectAsync(string path = null, CancellationToken ct = default);
        Task<bool> SaveProjectAsync(FlowProject project, string path = null, CancellationToken ct = default);
        Task<FlowResult> RunAsync(FlowRunRequest request, CancellationToken ct = default);
        Task<FlowResult> RunAllAsync(CancellationToken ct = default);
        Task PauseAsync();
        Task ResumeAsync();
        Task StopAsync();
    }
}

namespace BRAVANIA.Flow.Abstractions.Metadata
{
    public class ParamOptionsQuery
    {
    }

    public class ParamOptionInfo
    {
        public string Value { get; set; }
        public string Label { get; set; }
    }

    /// <summary>按名称提供参数选项。</summary>
    public interface IParamOptionsProvider
    {
        string Name { get; }
        IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query);
    }
}
