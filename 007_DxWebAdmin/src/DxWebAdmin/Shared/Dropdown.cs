using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;

namespace DxWebAdmin.Shared;

/// <summary>
/// A Bootstrap dropdown: a toggle button and the Menu it opens (ChildContent is rendered as given).
/// </summary>
public class Dropdown : ComponentBase
{
  public enum Direction { Down, Up, Left, Right }
  public enum Close { Inside, Outside, Both, Manual }

  [Parameter] public RenderFragment? ChildContent { get; set; }
  [Parameter] public RenderFragment? Menu { get; set; }
  [Parameter] public string ButtonColor { get; set; } = "secondary";
  [Parameter] public string? ButtonClass { get; set; }
  [Parameter] public bool HideArrow { get; set; }
  [Parameter] public Direction Align { get; set; } = Direction.Down;
  [Parameter] public string? MenuClass { get; set; }
  [Parameter] public Close AutoClose { get; set; } = Close.Both;
  [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? Attributes { get; set; }

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenElement(0, "div");
    builder.AddMultipleAttributes(1, Attributes);
    builder.AddAttribute(2, "class", "dropdown " + (Attributes != null && Attributes.TryGetValue("class", out var c) ? c : ""));
    if (Menu == null)
      builder.AddContent(3, ChildContent);
    else
    {
      builder.OpenElement(4, "button");
      builder.AddAttribute(5, "type", "button");
      builder.AddAttribute(6, "class", $"btn btn-{ButtonColor} {ButtonClass} {(HideArrow ? "" : "dropdown-toggle")}");
      builder.AddAttribute(7, "data-bs-toggle", "dropdown");
      builder.AddAttribute(8, "data-bs-auto-close", AutoClose == Close.Both ? "true" : AutoClose == Close.Manual ? "false" : AutoClose.ToString().ToLower());
      builder.AddContent(9, ChildContent);
      builder.CloseElement();
      builder.OpenElement(10, "div");
      builder.AddAttribute(11, "class", $"dropdown-menu {(Align == Direction.Right ? "dropdown-menu-end" : "")} {MenuClass}");
      builder.AddContent(12, Menu);
      builder.CloseElement();
    }
    builder.CloseElement();
  }
}
