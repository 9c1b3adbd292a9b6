using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace OdakYKSDesktop { public class ThemeDef { public string Id; public string Name; public System.Drawing.Color Bg; public System.Drawing.Color Card; public System.Drawing.Color Accent; public System.Drawing.Color Accent2; public System.Drawing.Color Text; public System.Drawing.Color Muted; public System.Drawing.Color Border; public System.Drawing.Color OnAccent; } }
