namespace SolsaTec.Web.Components.Pages;

public partial class Upgrade
{
}
