/*
 * Wraps an internal draw-tool host in a public API. Most commands become named calls with JSON
 * arguments forwarded to the host. Events, feature snapshots, the selection query and teardown
 * pass straight through to the host's own members.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Dratarel.SMap.Hosting;

namespace Dratarel.SMap
{
    public sealed class SMapDrawTool
    {
        private readonly SMapDrawToolHost tool;

        internal SMapDrawTool(SMapDrawToolHost tool) { this.tool = tool; }

        public string Id => tool.Id;
        /// <summary>
        /// Subscribing here attaches the handler directly to the host's event.
        /// </summary>
        public event Action<SMapDrawEvent> Changed { add => tool.Change += value; remove => tool.Change -= value; }
        /// <summary>
        /// The enum member's name, lowercased, is sent as the argument to "start".
        /// </summary>
        public void Start(SMapDrawShape shape) => tool.Call("start", (JsonNode)shape.ToString().ToLowerInvariant());
        public void StartHole() => tool.Call("start", (JsonNode)"hole");
        public void Cancel() => tool.Call("cancel");
        public void Select(string id) => tool.Call("select", (JsonNode)id);
        /// <summary>
        /// A null id sends "delete" with no arguments; otherwise the id is the single argument.
        /// </summary>
        public void Delete(string? id = null) => tool.Call("delete", id == null ? Array.Empty<JsonNode?>() : new JsonNode?[] { id });
        public void Undo() => tool.Call("undo");
        public void Redo() => tool.Call("redo");
        /// <summary>
        /// A null argument throws here, before anything reaches the host.
        /// </summary>
        public void Set(JsonObject features) => tool.Set(features ?? throw new ArgumentNullException(nameof(features)));
        public JsonObject GetAll() => tool.GetAll();
        public Task<string> SelectionAsync() => tool.SelectionAsync();
        public event Action<SMapDrawingEvent> Drawing { add => tool.DrawingChange += value; remove => tool.DrawingChange -= value; }
        /// <summary>
        /// The properties are deep-cloned, so the caller's own object is not the node handed to the
        /// call.
        /// </summary>
        public void SetProperties(string id, JsonObject properties) => tool.Call("setProperties", id, (properties ?? throw new ArgumentNullException(nameof(properties))).DeepClone());
        public void Destroy() => tool.Destroy();
    }
}
