/*
 * Empty class carrying the namespace imports shared by this folder's components.
 */
using Pelratix.UI.Entry;
using Pelratix.UI.Glass;
using Pelratix.UI.Words;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Pelratix.UI.Chats;

namespace Pelratix.UI.Chats;

public class _Imports
{
    protected void Execute()
    {
    }
}
