/*
 * A rounded side panel that opens and closes by animating MaxWidth between zero and its Width
 * while its opacity fades with it. Width holds the intended size, and MaxWidth does the visible
 * clamping. Changing State applies this and then raises StateChanged. The constructor is
 * protected, so only derived types create it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Animation;

namespace Octopus.Colori.UI.Panels;

public class PanelSidebar : Border
{
	public State State
	{
		get => this.state;
		set
		{
			if (this.state == value)
			{
				return;
			}
			this.state = value;
			OnStateChanged();
		}
	}
	public event EventHandler<State>? StateChanged;

	public double MinSidebarWidth { get; protected set; }

	private State state;
	/// <summary>
	/// Kept in a field so that SetWidth can detach it and then attach it again.
	/// </summary>
	private readonly DoubleTransition maxWidthTransition;

	protected PanelSidebar()
	{
		State = State.Closed;

		Width = 200;
		MinSidebarWidth = 200;
		Background = App.Instance.Theme.PanelSidebarBackground.ToAvaloniaBrush();
		CornerRadius = new CornerRadius(8);
		this.maxWidthTransition = new DoubleTransition
		{
			Property = MaxWidthProperty,
			Duration = App.Instance.Theme.PanelTransitionDuration,
			Easing = App.Instance.Theme.PanelTransitionEasing
		};
		Transitions = [
		new DoubleTransition
		{
			Property = OpacityProperty,
			Duration = App.Instance.Theme.DefaultTransitionDuration,
			Easing = App.Instance.Theme.DefaultTransitionEasing,
		},
		this.maxWidthTransition,
	];
	}

	/// <summary>
	/// While closed, only Width changes; the next open copies it into MaxWidth. While open and not
	/// animating, the transition is removed around the MaxWidth write, so an open sidebar at 200
	/// jumps straight to 300 on SetWidth(300); with animate set, it eases there instead.
	/// </summary>
	public void SetWidth(double width, bool animate = false)
	{
		Width = width;
		if (State == State.Open)
		{
			if (!animate)
			{
				Transitions?.Remove(this.maxWidthTransition);
			}
			MaxWidth = width;
			if (!animate)
			{
				Transitions?.Add(this.maxWidthTransition);
			}
		}
	}

	/// <summary>
	/// Open copies Width into MaxWidth, and Closed sets MaxWidth and Opacity to zero; the
	/// transitions animate both. The event fires after the properties are set.
	/// </summary>
	void OnStateChanged()
	{
		switch (State)
		{
			case State.Open:
				MaxWidth = Width;
				Opacity = 1;
				break;
			case State.Closed:
				MaxWidth = 0;
				Opacity = 0;

				break;
		}
		StateChanged?.Invoke(this, State);
	}
}
