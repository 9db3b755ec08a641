global using Pelratix.UI.Glass;
global using Pelratix.UI.Words;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.JSInterop;
global using Icon = Pelratix.UI.Glass.Icon;
