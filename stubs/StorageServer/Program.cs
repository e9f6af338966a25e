// Stand-in for the game-builds storage bucket (see StorageStandIn); not part of the launcher.
using TorvaBex.Launcher.StorageServer;

var (app, storageBase, root) = await StorageStandIn.StartAsync(args);
Console.WriteLine($"Published into {root}. Point the launcher's config.json at it:");
Console.WriteLine($"  \"updateJsonUrl\": \"{storageBase}site/update.json\",");
Console.WriteLine($"  \"storageBase\": \"{storageBase}\"");
await app.WaitForShutdownAsync();
