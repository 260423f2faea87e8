using System.Windows;
using MuCompilador.Instalador.Models;

namespace MuCompilador.Instalador
{
    public partial class MainWindow : Window
    {
        public MainWindow(LicenseSession session)
        {
            InitializeComponent();
            TxtSession.Text = $"Usuario: {session.User} | Dominio: {session.LicenseDomain} | Expira: {session.ExpirationDate}";
        }
    }
}
