/*
 * Runs one TM validation hook from the command line the way the platform would call it. Main
 * checks the arguments, and Call turns them into the platform's parameter dictionary. Call then
 * finds the named class and method by reflection and invokes the method on a new instance. Main
 * prints the returned message, or "Success" when there is none.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Implementation.TM.Validation;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SoldeVex.PriveBex.Example
{
    /// <summary>The start: plays the PriveBex platform's part for one call of a TM validation hook.</summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // The hook, the table and the action are all required; Field=Value pairs are optional.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Class.Method table action Field=Value ...");
                return 2;
            }

            SolreraMessage response = Call(args);
            // A null response counts as success, because a hook that adds no "response" entry is
            // reporting nothing wrong.
            if (response == null || response.type == MessageType.Success)
            {
                Console.WriteLine("Success");
            }
            else
            {
                Console.WriteLine(response.type + " " + response.id + ": " + response.text);
            }
            return 0;
        }

        /// <summary>Builds the parameters as the platform does, calls the hook on a new instance and returns its response, or null.</summary>
        public static SolreraMessage Call(string[] args)
        {
            Dictionary<string, object> dataEntity = new Dictionary<string, object>();
            for (int i = 3; i < args.Length; i++)
            {
                // The split is at the first '=', so a value may itself contain '='. For example,
                // "Note=a=b" gives key Note and value "a=b".
                int split = args[i].IndexOf('=');
                dataEntity[args[i].Substring(0, split)] = args[i].Substring(split + 1);
            }

            Dictionary<string, object> keyEntity = new Dictionary<string, object>();
            // The three key fields are always present; any not given on the command line become
            // empty strings.
            foreach (string key in new string[] { "EmployeeID", "StartDate", "EndDate" })
            {
                keyEntity[key] = dataEntity.ContainsKey(key) ? dataEntity[key] : "";
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["tableName"] = args[1];
            // Enum.Parse<ActionSave> matches names case-sensitively, so "Edit" works and "edit"
            // throws.
            parameters["action"] = Enum.Parse<ActionSave>(args[2]);
            // The database comes from the program's config file here, before any hook code runs.
            parameters["db"] = DatabaseFactory.Create();
            parameters["User"] = new UserData { UserName = Environment.UserName, LangId = "EN" };
            parameters["keyEntity"] = keyEntity;
            parameters["dataEntity"] = dataEntity;
            parameters["emp_id"] = keyEntity["EmployeeID"];
            parameters["s_date"] = keyEntity["StartDate"];
            parameters["e_date"] = keyEntity["EndDate"];
            parameters["startDatePropKey"] = "StartDate";
            parameters["endDatePropKey"] = "EndDate";
            parameters["Token"] = string.Empty;

            string[] hook = args[0].Split('.');
            // The class is looked up in PreTMValidation's assembly and namespace; passing true
            // makes GetType throw when no such class exists.
            Type type = typeof(PreTMValidation).Assembly.GetType(typeof(PreTMValidation).Namespace + "." + hook[0], true);
            object instance = Activator.CreateInstance(type);
            MethodInfo method = type.GetMethod(hook[1]);
            // A method that returns SolreraMessage gets five separate arguments in this order; any
            // other method gets the whole dictionary.
            if (method.ReturnType == typeof(SolreraMessage))
            {
                // ValidatePHRPA0025 takes the period itself and answers with its message.
                return (SolreraMessage)method.Invoke(instance, new object[] { parameters["db"], parameters["emp_id"], parameters["s_date"], parameters["e_date"], parameters["User"] });
            }

            method.Invoke(instance, new object[] { parameters });
            // Dictionary-style hooks report back by adding a "response" entry to the dictionary
            // they were given.
            return parameters.ContainsKey("response") ? (SolreraMessage)parameters["response"] : null;
        }
    }
}
