// Stand-in for the Zenralix backend API and its sign-in portal: a loopback ASP.NET Core app, not
// the product's server. Start: dotnet run --project stubs/Middleware -- --urls http://127.0.0.1:5080
using Zenralix.Stubs.Middleware;

var app = await MiddlewareStandIn.StartAsync(args);
await app.WaitForShutdownAsync();
