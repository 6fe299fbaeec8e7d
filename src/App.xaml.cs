using System.Windows;

namespace irSidekickDeploy;

public partial class App : Application;
