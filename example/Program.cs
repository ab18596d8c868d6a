/*
 * Starts a host from the root folder in args[0], loading the modules of the flow editor assembly
 * with one demo template, then creates the project named in args[1], saves it and reopens it from
 * its saved path. It prints each option of the resolved parameter options provider and calls
 * RunAllAsync, reporting its message and time. The exit code is 2 for missing arguments, 1 for a
 * failed save, open or run, and 0 on success.
 */
using System;
using System.Threading.Tasks;
using Plugin.Flow.Editor;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using StandInHost;

namespace Example
{
    /// <summary>宿主一侧：加载模块，新建、保存并重新打开工程，列出子流程选项并运行全部自动流程。</summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法: dotnet run --project example -- <根目录> <工程名>");
                return 2;
            }

            var container = HostStart.Start(args[0], typeof(FlowEditorModule).Assembly,
                new TemplateProvider("demo", "演示机型", 0));
            var workspace = (IFlowWorkspace)container.Resolve(typeof(IFlowWorkspace));

            await workspace.NewProjectAsync(args[1]);
            var path = workspace.CurrentProject.Path;
            // The || short-circuits, so a failed save skips the open, and either failure ends the
            // program before any options are listed.
            if (!await workspace.SaveProjectAsync() || !await workspace.OpenProjectAsync(path))
            {
                Console.WriteLine($"工程保存或打开失败: {path} {workspace.LastSaveError}");
                return 1;
            }

            Console.WriteLine($"工程路径: {path}");
            var options = (IParamOptionsProvider)container.Resolve(typeof(IParamOptionsProvider));
            foreach (var option in options.Provide(new ParamOptionsQuery()))
                Console.WriteLine($"{options.Name} 选项: {option.Label} = {option.Value}");

            var result = await workspace.RunAllAsync();
            Console.WriteLine($"全部运行: {(result.Success ? "成功" : "失败")} {result.Message} (用时 {result.ElapsedMs} ms)");
            return result.Success ? 0 : 1;
        }
    }
}
