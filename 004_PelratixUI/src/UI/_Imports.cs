// Imports shared by every component.
global using Microsoft.AspNetCore.Components;
global using System.Collections.Generic;
global using Session = Pelratix.Client.Sessions.Session;
global using System.Threading.Tasks;
