// Stand-in for the VPN driver service and its gateways; written in issue [vpn].
Console.WriteLine("vpn driver stand-in");
