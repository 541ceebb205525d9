namespace JalsaVia.Services
{
    public enum FkRecordLayout
    {
        R701,
        CpVta
    }
}
