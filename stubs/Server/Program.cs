// Stands in for the app's outside servers (account API, sharing websocket, S3, NOAA tides, Visual Crossing,
// the marine-forecast proxy, feedback, chart capabilities, licence check): `dotnet run -- --urls http://127.0.0.1:5080`.
BrideZaServer.ServerApp.Build(args).Run();
