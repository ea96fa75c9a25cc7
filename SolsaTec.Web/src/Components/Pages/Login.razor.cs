namespace SolsaTec.Web.Components.Pages;

public partial class Login
{
}
