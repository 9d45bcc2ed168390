/*
 * Snapshots a fixed set of variables as XML when started, so their values can be restored. Start
 * records each variable through its Save method, Commit drops the snapshots, and RollBack reloads
 * every variable through Load. Variables can be added only while the transaction is not started.
 */
using System;
using System.Collections;

namespace VConfig.Data
{
	/// <summary>
	/// Transaction groups several properties together
	/// </summary>
	public class Transaction
	{
		private System.Collections.Generic.List<VarInstance> vars = new System.Collections.Generic.List<VarInstance>();
		/// <summary>
		/// Snapshots keyed by each variable's guid, so two variables with the same guid share one
		/// entry.
		/// </summary>
		Hashtable BeginValues;
		bool TransactionStarted;
		public Transaction() { }
		public Transaction(System.Collections.Generic.List<VarInstance> vars) {
			// Keeps the caller's list itself, so later changes to that list are part of the
			// transaction.
			this.vars = vars;
		}
		public void AddVariable(VarInstance var) {
			if (TransactionStarted)
				throw new System.ApplicationException("Cannot add variables to a transaction that has been started");
			vars.Add(var);
		}
		public void AddRange(System.Collections.Generic.List<VarInstance> vars) {
			if (TransactionStarted)
				throw new System.ApplicationException("Cannot add variables to a transaction that has been started");
			this.vars.AddRange(vars);
		}
		/// <summary>
		/// Wraps each variable's Save output in a "Variable" element. Calling Start again takes
		/// fresh snapshots.
		/// </summary>
		public void Start() {
			BeginValues = new Hashtable();
			TransactionStarted = true;
			foreach(VarInstance v in vars) {
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				System.IO.StringWriter sw = new System.IO.StringWriter(sb);
				System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter(sw);
				w.WriteStartDocument();
				w.WriteStartElement("Variable");
				v.Save(w);
				w.WriteEndElement();
				w.Close();
				sw.Flush();
				sw.Close();
				BeginValues[v.guid] = sb.ToString();
			}
		}
		public void Commit() {
			TransactionStarted = false;			
			BeginValues.Clear();
		}
		/// <summary>
		/// Does nothing unless started, and always leaves the transaction not started.
		/// </summary>
		public void RollBack() {
			if (TransactionStarted) {
				foreach(VarInstance v in vars) {
					System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
					string Value = (string) BeginValues[v.guid];
					doc.LoadXml(Value);
					v.Load(doc.SelectSingleNode("Variable"));
				}
			}
			TransactionStarted = false;
        }
    }
}
