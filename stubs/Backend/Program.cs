// Stand-in for the MelmeVo backend server: run it with `dotnet run --project stubs/Backend`.
MelmeVo.Stubs.Backend.BackendServer.Create(args).Run();
