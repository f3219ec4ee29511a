// Empty namespace imported by `using n;` in ReportWindow.cs and ReportWindow.3.xaml.cs.
namespace n
{
}
