using System.Windows;

namespace cdcTechCertWizard
{
    public partial class App : Application
    {
    }
}
