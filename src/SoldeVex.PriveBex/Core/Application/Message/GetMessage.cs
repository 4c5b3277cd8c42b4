/*
 * Builds user-facing messages from rows of PCMMESSAGE, looked up by message id and language.
 */
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeVex.PriveBex.Core.Application.Message
{
    /// <summary>Reads a message's text and type for a language from PCMMESSAGE.</summary>
    public static class GetMessage
    {
        public static SolreraMessage Get(string id, string langId)
        {
            List<WhereClause> onWhere = new List<WhereClause>();
            onWhere.Add(new WhereClause { FieldName = "MessageID", Operator = WhereClauseOperator.Equal, TargetValue = id });
            onWhere.Add(new WhereClause { FieldName = "LangId", Operator = WhereClauseOperator.Equal, TargetValue = langId });
            // Only the first matching row is used. When none exists, the id itself becomes the
            // text and the type is Error.
            Dictionary<string, object> row = DatabaseFactory.Create().GetData("PCMMESSAGE", onWhere).FirstOrDefault();

            SolreraMessage pMsg = new SolreraMessage();
            pMsg.id = id;
            pMsg.text = row == null ? id : row["MessageText"].ToString();
            // The MessageType column must hold a MessageType name such as "Error"; any other text
            // makes Enum.Parse throw.
            pMsg.type = row == null ? MessageType.Error : (MessageType)Enum.Parse(typeof(MessageType), row["MessageType"].ToString());
            return pMsg;
        }

        public static SolreraMessage GetMessageWithParam(string id, string langId, string param)
        {
            SolreraMessage pMsg = Get(id, langId);
            // Every "{0}" is replaced. For example, "Period {0} overlaps" with param "20240601"
            // becomes "Period 20240601 overlaps".
            pMsg.text = pMsg.text.Replace("{0}", param);
            return pMsg;
        }
    }
}
