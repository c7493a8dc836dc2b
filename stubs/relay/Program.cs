// Stand-in for the relay server: dotnet run --project stubs/relay -- --urls http://127.0.0.1:5080 [--ice-server URL]
await Relay.RelayServer.Create(args).RunAsync();
