// Starts the node replacement: dotnet run --project stubs/SMapNode -- --urls http://127.0.0.1:5080 --data DIR --key KEY --secret SECRET
using Dratarel.SMap.Node;

var settings = SMapNodeSettings.FromArgs(args);
var app = SMapNodeServer.Create(settings, args);
app.Run();
