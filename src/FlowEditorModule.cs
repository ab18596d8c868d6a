/*
 * Registers the editor's services by filling a Microsoft DI service collection and copying it into
 * the Prism container through Populate. The editor service, the workspace and the sub-flow options
 * provider are added as singletons, and the workspace and provider are also registered under their
 * interfaces.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.Editor.Services;
using Prism.Ioc;
using Prism.Modularity;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Flow.Editor
{
    /// <summary>
    /// BRAVANIA.Flow.Editor 模块，负责编辑器侧 DI 注册。
    /// </summary>
    [AutoRegister]
    public class FlowEditorModule : IModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registrations reach Prism only when Populate runs. The direct cast throws
            // InvalidCastException if the registry is not also an IContainerExtension.
            var services = new ServiceCollection();
            services.AddSingleton<FlowEditorService>();
            services.AddSingleton<FlowWorkspace>();
            services.AddSingletonAlias<IFlowWorkspace, FlowWorkspace>();
            services.AddSingleton<SubFlowOptionsProvider>();
            services.AddSingletonAlias<IParamOptionsProvider, SubFlowOptionsProvider>();

            ((IContainerExtension)containerRegistry).Populate(services);
        }
        public void OnInitialized(IContainerProvider containerProvider) { }
    }
}
