/*
 * Gives WinForms forms, text boxes and buttons a flat white look through small subclasses, and
 * passes message boxes unchanged to MessageBox.Show.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Bravato.Ui {
public class LightForm : Form {
 bool original;
 /// <summary>
 /// Setting true whitens the background and hides the icon; setting false only stores the flag and
 /// restores neither.
 /// </summary>
 public bool OriginalChrome{get{return original;}set{original=value;if(value){BackColor=Color.White;ShowIcon=false;}}}
}
public class LightTextBox : TextBox {public LightTextBox(){BorderStyle=BorderStyle.FixedSingle;}}
public class LightButton : Button {public LightButton(){FlatStyle=FlatStyle.Flat;BackColor=Color.White;}}
public static class LightMessageBox {
 public static DialogResult Show(string text,string caption,MessageBoxButtons buttons,MessageBoxIcon icon,MessageBoxDefaultButton defaultButton=MessageBoxDefaultButton.Button1){return MessageBox.Show(text,caption,buttons,icon,defaultButton);}
}
}
