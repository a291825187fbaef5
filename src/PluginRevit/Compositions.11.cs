namespace PluginRevit
{
  partial class Compositions : UserCommand
  {
  }
}
