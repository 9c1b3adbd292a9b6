using System.Drawing;
namespace OdakYKSDesktop { public class ThemeDef { public string Id; public string Name; public Color Bg; public Color Card; public Color Accent; public Color Accent2; public Color Text; public Color Muted; public Color Border; public Color OnAccent; } }
