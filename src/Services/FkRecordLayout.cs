using JalsaVia.Models;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace JalsaVia.Services
{
    public enum FkRecordLayout
    {
        R701,
        CpVta
    }
}
