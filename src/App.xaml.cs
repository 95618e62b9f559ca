using System.Windows;

namespace GardeTo;

public partial class App;
