/*
 * Keeps a process-wide list of connected users, each with admin and remote flags, a one-byte UCID
 * and two name strings, and offers lookups by UCID over that shared static list. Add and the
 * instance Remove log through Logger and change the list. The static lookups scan it linearly: Get
 * searches from the front, while the name getters and Remove(byte) search from the back. A lookup
 * returns false or an empty string when no entry matches.
 */
using InSimDotNet.Packets;
using System.Collections.Generic;
using System.Linq;

namespace LFS_Layout_Streamer
{
    internal class Connection
    {
        public bool IsAdmin { get; set; }
        public bool IsRemote { get; set; }
        public byte UCID { get; set; }
        public string UName { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Static and shared across the program; Driver.GetName and Driver.GetUName also read it.
        /// </summary>
        public static List<Connection> connections = new List<Connection>();

        /// <summary>
        /// Copies all five properties, UCID included, so an existing instance can take on another
        /// entry's identity in place while every holder of the reference sees the change.
        /// </summary>
        public void UpdateFrom(Connection updatedConnection)
        {
            this.IsAdmin = updatedConnection.IsAdmin;
            this.IsRemote = updatedConnection.IsRemote;
            this.UCID = updatedConnection.UCID;
            this.UName = updatedConnection.UName;
            this.Name = updatedConnection.Name;
        }
        
        public static bool Get(byte UCID, out Connection connection)
        {
            for (int i = 0; i < connections.Count(); i++)
            {
                if (connections[i].UCID == UCID)
                {
                    connection = connections[i];
                    return true;
                }
            }
            connection = null;
            return false;
        }

        public override string ToString()
        {
            return string.Format("{0} | {1} | {2}^8 | a: {3} | r: {4}", UCID, UName, Name, IsAdmin, IsRemote);
        }

        public static void Add(Connection connection)
        {
            Logger.LogDebug("Adding new connection: " + connection.Name + "^8 (" + connection.UName + "^8)");
            connections.Add(connection);
        }
        public void Remove()
        {
            Logger.LogDebug("Removing connection: " + Name + "^8 (" + UName + "^8)");
            // List.Remove matches by Equals, which Connection does not override, so only this
            // exact instance is removed and nothing happens if it is absent.
            connections.Remove(this);
        }
        public static void Remove(byte ucid)
        {
            // Scans from the end and stops at the first hit, so if two entries share a UCID only
            // the later-added one is removed.
            for (int i = (connections.Count - 1); i >= 0; i--)
            {
                if (connections[i].UCID == ucid)
                {
                    connections.RemoveAt(i);
                    break;
                }
            }
        }

        public static string GetName(byte ucid)
        {
            for (int i = (connections.Count - 1); i >= 0; i--)
            {
                if (connections[i].UCID == ucid)
                {
                    return connections[i].Name;
                }
            }
            // An unknown UCID yields an empty string, not null.
            return "";
        }

        public static string GetUName(byte ucid)
        {
            for (int i = (connections.Count - 1); i >= 0; i--)
            {
                if (connections[i].UCID == ucid)
                {
                    return connections[i].UName;
                }
            }
            return "";
        }
    }
}
