namespace Bravolia.Audit
{
    public enum RestorationStatus
    {
        None,
        DetectPgrnDamage=10,
        AllPgrnDroped=100
    }
}
