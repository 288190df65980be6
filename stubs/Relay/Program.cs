// Stands in for the Pocket Vibe relay service: starts the stand-in relay, e.g. with --urls http://127.0.0.1:5080.
await PocketVibe.Stubs.RelayService.Create(args).RunAsync();
