// Runs the stand-in server from the command line (see ../start). Tests host it with StubApp.Create.
var app = StubServer.StubApp.Create(args);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Stub server on " + string.Join(", ", app.Urls)));
app.Run();
