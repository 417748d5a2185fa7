// Stand-in for the controller server; written in issue [profiles].
Console.WriteLine("controller stand-in");
