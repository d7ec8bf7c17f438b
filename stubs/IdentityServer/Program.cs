// Stand-in for the identity server (a host this machine lacks); see StandInServer.cs.
IdentityServer.StandIn.StandInServer.Build(args).Run();
