using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Prism.Events;
using Prism.Ioc;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Events;
using BRAVANIA.Flow.Models;
using StandInHost;
using Xunit;

// Log lines are read from the console, which is shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Flow.Editor.Tests
{
    /// <summary>以宿主替身加载模块，根目录为新的临时目录。</summary>
    internal sealed class TestHost : IDisposable
    {
        public TestHost(params IFlowProjectTemplateProvider[] templates)
        {
            // Each host gets its own unique directory, so tests never share files on disk.
            Root = Directory.CreateTempSubdirectory("flow-editor-").FullName;
            Container = HostStart.Start(Root, typeof(FlowEditorModule).Assembly, templates);
        }

        public string Root { get; }
        public IContainerExtension Container { get; }
        public IFlowWorkspace Workspace => Get<IFlowWorkspace>();

        public T Get<T>() => (T)Container.Resolve(typeof(T));

        /// <summary>此后发布的 FlowRunStartingEvent 所带的请求。</summary>
        public List<FlowRunRequest> StartingRequests()
        {
            var requests = new List<FlowRunRequest>();
            // The list fills only as events are published after this subscription, so call this
            // before triggering a run.
            Get<IEventAggregator>().GetEvent<PubSubEvent<FlowRunStartingEvent>>().Subscribe(e => requests.Add(e.Request));
            return requests;
        }

        /// <summary>
        /// Recursive delete removes everything the module wrote under Root.
        /// </summary>
        public void Dispose() => Directory.Delete(Root, true);

        /// <summary>一个工站的工程，流程依次排列。</summary>
        public static FlowProject Project(string name, params (string Name, FlowCategory Category)[] flows)
            => new FlowProject
            {
                Name = name,
                Stations = new List<FlowStation>
                {
                    new FlowStation
                    {
                        Name = "Station1",
                        Flows = flows.Select(flow => new FlowDef { Name = flow.Name, Category = flow.Category }).ToList()
                    }
                }
            };

        /// <summary>执行期间写到控制台的内容。</summary>
        public static async Task<string> ConsoleOf(Func<Task> action)
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                await action();
            }
            finally
            {
                // Restored in finally so a throwing action never leaves the console redirected;
                // the exception then propagates and the captured text is discarded.
                Console.SetOut(original);
            }

            return writer.ToString();
        }
    }
}
