// Starts CloudNotes on the phone stand-in's shell and reads its commands from the console.
using System;
using System.Text;
using CloudNotes;
using PhoneStandIn;

Console.InputEncoding = Encoding.UTF8;
Console.OutputEncoding = Encoding.UTF8;
new PhoneHost(new App(), Console.In, Console.Out).RunConsole();
