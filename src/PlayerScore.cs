/// <summary>
/// Serializable pair of a client id and that client's score.
/// </summary>
[System.Serializable]
public struct PlayerScore
{
    public int clientId;
    public int score;

    public PlayerScore(int clientId, int score)
    {
        this.clientId = clientId;
        this.score = score;
    }
}
