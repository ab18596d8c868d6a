// Stand-in for the host's SDK (BRAVANIA.Plugin.SDK, BRAVANIA.Core.Abstractions,
// BRAVANIA.Equipment.Operation): only the members that the module calls.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace BRAVANIA.Plugin.SDK
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>TService 解析为同一个 TImplementation 单例。</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }
}

namespace BRAVANIA.Plugin.SDK.Registration
{
    /// <summary>宿主自动创建并加载的模块。</summary>
    public sealed class AutoRegisterAttribute : Attribute
    {
    }

    /// <summary>以单例注册的服务。</summary>
    public sealed class SingletonAttribute : Attribute
    {
    }

    /// <summary>以 TService 单例注册的服务。</summary>
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }
}

namespace BRAVANIA.Core.Abstractions
{
    public interface ILogService
    {
        void Info(string message);
        void Warn(string message);
    }
}

namespace BRAVANIA.Equipment.Operation
{
    public enum OperationCommand
    {
        RunFlow,
    }

    public enum CommandSource
    {
        Ui,
    }

    /// <summary>操作许可：当前不允许的命令抛出异常。</summary>
    public interface IOperationGate
    {
        void EnsureCanExecute(OperationCommand command, CommandSource source);
    }
}
