using System;
using System.Collections.Generic;
using System.IO;
using data.sql.v1.Core;
using data.sql.v1.DB;
using Newtonsoft.Json;

namespace Example
{
    //Lo que hace un llamador: lee las peticiones de un archivo JSON, las ejecuta una a una e imprime las respuestas
    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (DBRequest request in JsonConvert.DeserializeObject<List<DBRequest>>(File.ReadAllText(args[0])))
            {
                DataHelper helper = new DataHelper();
                helper.dBRequests.Add(request);
                foreach (DBResponse response in helper.Execute(new DataConfig.Server("")))
                {
                    Console.WriteLine(JsonConvert.SerializeObject(new { response.token, response.Errors, response.result.rowsCount, response.result.rows }));
                }
                Console.WriteLine(JsonConvert.SerializeObject(new { helper.Errors }));
            }
        }
    }
}
