using System.Drawing;
using System.Windows.Forms;
// One font, a light background, flat buttons, and «Обновить сейчас» set apart as the main action.
static class Theme{
public static void Apply(Form form,FlowLayoutPanel panel,TextBox folder,Label status,Button check,Button choose,Button find,Button log,CheckBox auto,Button updateNow){
form.Font=new Font("Segoe UI",9f);form.BackColor=panel.BackColor=Color.FromArgb(245,247,250);
foreach(var button in new[]{check,choose,find,log,updateNow}){button.FlatStyle=FlatStyle.Flat;button.BackColor=Color.White;}
updateNow.BackColor=Color.FromArgb(0,120,215);updateNow.ForeColor=Color.White;}
}
