// Stand-in for the product's HTTP API, not the real server (see ApiServerApp.cs).
using MyDeskViewer.Stubs.ApiServer;

await using ApiServerApp server = await ApiServerApp.StartAsync(args);
await server.WaitForShutdownAsync();
