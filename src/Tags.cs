/// <summary>
/// The tags the scripts compare objects against, the same strings other scripts pass to CompareTag.
/// </summary>
public static class Tags
{
    public const string DOOR = "Door";
    public const string ENEMY = "Enemy";
    public const string PLAYER = "Player";
    public const string PROXY = "Proxy";
    public const string PUSHABLE_OBJECT = "PushableObject";
    public const string PUSHABLE_SURFACE = "PushableSurface";
    public const string SURFACE = "Surface";
    public const string TRAP = "Trap";
    public const string WEIGHT_SURFACE = "WeightSurface";
}
