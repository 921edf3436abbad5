// Stand-in for the Baserow server MARS uses: run it alone, e.g.
//   dotnet run --project stubs/BaserowServer -- --urls http://127.0.0.1:8765 --config "$PWD/baserow.json"
// (a full path: dotnet run starts it in the project's folder).
BaserowServer.StandIn.Build(args).Run();
