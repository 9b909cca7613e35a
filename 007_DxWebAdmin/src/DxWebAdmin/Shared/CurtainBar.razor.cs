/*
 * Lays out a page with a top bar, a collapsible navigation bar and a collapsible action pane
 * around the main content. On each parameter set, SetMainClasses turns each bar's collapse level
 * into render flags and CSS class strings that the markup reads. The show and hide methods call
 * the JavaScript function executeCollapse through JS interop, passing the pane's element id and
 * the action.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Reflection;
using System.Threading.Tasks;

namespace DxWebAdmin.Shared;

public partial class CurtainBar : ComponentBase
{

	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public RenderFragment MainContent { get; set; }



	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public string Description { get; set; } = "";



	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public string LogoImageUrl { get; set; }
	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public string LogoLinkUrl { get; set; }



	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public RenderFragment TopBar { get; set; }

	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public bool TopBarLight { get; set; } = true;



	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public RenderFragment NavBar { get; set; }
	/// <summary>
	/// A breakpoint infix inserted into class names; null or empty turns the bar off.
	/// </summary>
	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public string NavBarCollapseLevel { get; set; } = "lg";

	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public RenderFragment ActionBar { get; set; }
	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public string ActionBarCollapseLevel { get; set; } = "md";

	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public bool NavBarDisabled { get; set; }
	[Obfuscation(Feature = "renaming", Exclude = true)]
	[Parameter]
	public bool ActionBarDisabled { get; set; }




	protected override void OnParametersSet()
	{
		SetMainClasses();
	}

	/// <summary>
	/// Switches the top bar between the light and dark navbar color classes.
	/// </summary>
	private string topbar_classes()
	{
		if (TopBarLight)
		{
			return "navbar-light bg-light";
		}
		else
		{
			return "navbar-dark bg-dark";
		}
	}

	/// <summary>
	/// Computed by SetMainClasses and read by the markup.
	/// </summary>
	private bool navbar_render;
	private bool actionbar_render;
	private string class_navbar_d_none;
	private string class_navbar_d_inline;
	private string class_navbar_expand;
	private string class_navbar_lmargin;
	private string class_actionbar_d_none;
	private string class_actionbar_d_inline;
	private string class_actionbar_expand;
	private string class_actionbar_rmargin;

	/// <summary>
	/// "lg" gives "d-inline d-lg-none", so the element is visible only below that breakpoint; an
	/// empty level gives "d-none", hidden at every width.
	/// </summary>
	private static string class_d_none(string collapse_level)
	{
		if (string.IsNullOrEmpty(collapse_level)) { return "d-none"; }
		else { return $"d-inline d-{collapse_level}-none"; }
	}

	private static string class_d_inline(string collapse_level)
	{
		if (string.IsNullOrEmpty(collapse_level)) { return ""; }
		else { return $"d-{collapse_level}-inline"; }
	}

	private static string class_navexpand(string collapse_level)
	{
		if (string.IsNullOrEmpty(collapse_level)) { return "d-none"; }
		else { return $"navbar-expand-{collapse_level}"; }
	}

	/// <summary>
	/// Emits both the ml/mr and the ms/me spacing names. For example, left with "lg" gives "ml-lg-0
	/// ms-lg-0", and an empty level gives "ml-0 ms-0".
	/// </summary>
	private static string class_zero_margin(bool left, string collapse_level)
	{
		if (string.IsNullOrEmpty(collapse_level))
		{
			if (!left) { return "mr-0 me-0"; }
			else { return "ml-0 ms-0"; }
		}
		else
		{
			return $"m{(left ? 'l' : 'r')}-{collapse_level}-0 m{(left ? 's' : 'e')}-{collapse_level}-0";
		}
	}

	private void SetMainClasses()
	{
		// A missing NavBar fragment or NavBarDisabled clears the level, so every navbar class
		// falls to its off value.
		var nbexpand = NavBarCollapseLevel; if (NavBar == null || NavBarDisabled) { nbexpand = null; }

		navbar_render = !string.IsNullOrEmpty(nbexpand);
		class_navbar_d_none = class_d_none(nbexpand);
		class_navbar_d_inline = class_d_inline(nbexpand);
		class_navbar_expand = class_navexpand(nbexpand);
		class_navbar_lmargin = class_zero_margin(true, nbexpand);

		// Only a missing ActionBar fragment turns the pane off here.
		var aaexpand = ActionBarCollapseLevel; if (ActionBar == null) { aaexpand = null; }

		actionbar_render = !string.IsNullOrEmpty(aaexpand);
		class_actionbar_d_none = class_d_none(aaexpand);
		class_actionbar_d_inline = class_d_inline(aaexpand);
		class_actionbar_expand = class_navexpand(aaexpand);
		class_actionbar_rmargin = class_zero_margin(false, aaexpand);
	}

	public void ShowNavBar()
	{
		Collapse("cb-navbar", "show");
	}
	public void HideNavBar()
	{
		Collapse("cb-navbar", "hide");
	}
	public void ShowActionBar()
	{
		Collapse("cb-actionpane", "show");
	}
	public void HideActionBar()
	{
		Collapse("cb-actionpane", "hide");
	}

	[Inject]
	private IJSRuntime JSRuntime { get; set; }

	/// <summary>
	/// The returned ValueTask is discarded by the show and hide methods.
	/// </summary>
	private ValueTask Collapse(string id, string action)
	{
		return JSRuntime.InvokeVoidAsync("executeCollapse", id, action);
	}
}
