using Dratarel.SMap;
using Dratarel.SMap.WinForms;

// A window holding a map, started on the node that SMAP_NODE names (the README says how to run one).
var options = new SMapOptions { Center = new SMapLatLng(50.087, 14.421), Zoom = 12, Token = Environment.GetEnvironmentVariable("SMAP_TOKEN") };
if (Environment.GetEnvironmentVariable("SMAP_NODE") is { Length: > 0 } node)
{
    options.BaseUrl = new Uri(node);
    options.Nearest = false;
}

ApplicationConfiguration.Initialize();
var map = new SMapView(options) { Dock = DockStyle.Fill };
map.Error += (_, e) => MessageBox.Show(e.Exception.Message, "sMap");
map.Ready += (_, _) => map.AddTool("zoom", SMapToolKind.Zoom);
var form = new Form { Text = "sMap", Width = 1000, Height = 700 };
form.Controls.Add(map);
Application.Run(form);
