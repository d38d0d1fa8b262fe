/// <summary>
/// Custom device states HeroManager sends a phone: a seated player.
/// </summary>
public class co<TDevice, TPlayer, TView>
{
    public TDevice device { get; private set; }
    public TPlayer player { get; private set; }
    public TView view { get; private set; }

    public co(TDevice device, TPlayer player, TView view)
    {
        this.device = device;
        this.player = player;
        this.view = view;
    }
}

/// <summary>
/// A spectator: a phone that found all four slots taken.
/// </summary>
public class cp<TDevice, TSpectator, TView>
{
    public TDevice device { get; private set; }
    public TSpectator spectator { get; private set; }
    public TView view { get; private set; }

    public cp(TDevice device, TSpectator spectator, TView view)
    {
        this.device = device;
        this.spectator = spectator;
        this.view = view;
    }
}

/// <summary>
/// A seated player's view, with whether more than three phones are connected.
/// </summary>
public class cr<TDevice, TPlayer, TFourPlayers, TView>
{
    public TDevice device { get; private set; }
    public TPlayer player { get; private set; }
    public TFourPlayers fourPlayers { get; private set; }
    public TView view { get; private set; }

    public cr(TDevice device, TPlayer player, TFourPlayers fourPlayers, TView view)
    {
        this.device = device;
        this.player = player;
        this.fourPlayers = fourPlayers;
        this.view = view;
    }
}
