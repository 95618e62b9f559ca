namespace GardeTo;

public partial class App;
