using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio
{
    /// <summary>
    /// InvBalance: opens the MPPT balancing window for the active drawing. One window is kept
    /// (App.Get/SetInverterBalancingForm); running the command again while it is open brings it
    /// to the front instead of opening a second one.
    /// </summary>
    public class InverterBalanceCmd
    {
        /// <param name="demo">Passed to the form (demo data is no longer offered; it reads the drawing).</param>
        /// <param name="modal">True shows the window modally; false leaves it open beside the drawing.</param>
        public void Run(bool demo, bool modal)
        {
            InverterBalancingForm open = App.GetInverterBalancingForm();
            if (open != null && !open.IsDisposed && open.Visible)
            {
                open.BringToFront();
                return;
            }

            var form = new InverterBalancingForm(demo);
            App.SetInverterBalancingForm(form);
            if (modal)
            {
                Application.ShowModalDialog(form);
                App.SetInverterBalancingForm(null);
            }
            else
            {
                form.FormClosed += (s, e) => App.SetInverterBalancingForm(null);
                Application.ShowModelessDialog(form);
            }
        }
    }
}
