/*
 * Keeps a lock-guarded list of room members matched by ID, with a second lookup by nickname.
 * Update adds a member whose ID is not yet present or replaces the stored entry in place, and
 * Remove deletes by ID. Lookups scan the list in order and return -1 or null when nothing matches.
 * The methods that search or change the list lock on the list object itself, and nested calls
 * re-enter that lock on the same thread.
 */
using System;
using System.Collections.Generic;

namespace Pandan.PandaTV.Room
{
    public class MemberList
    {
        private List<Member> members;
        /// <summary>
        /// Positional access; i must be in 0..Count-1 or the list indexer throws.
        /// </summary>
        public Member this[int i]
        {
            get
            {
                return members[i];
            }
        }
        /// <summary>
        /// Returns the first member whose NickName equals name, or null when none does; with
        /// duplicate nicknames only the earliest entry is reachable here.
        /// </summary>
        public Member this[string name]
        {
            get
            {
                lock (this.members)
                {
                    int index = GetIndexFromName(name);
                    if (index == -1)
                    {
                        return null;
                    }
                    return members[index];
                }
            }
        }
        /// <summary>
        /// Hands out the backing list itself, so changes made through it show up in every lookup.
        /// </summary>
        public List<Member> Members
        {
            get
            {
                return this.members;
            }
        }

        public MemberList()
        {
            this.members = new List<Member>();
        }

        public bool Has(Member member)
        {
            return GetIndex(member.ID) != -1;
        }

        public int GetIndex(String id)
        {
            lock (this.members)
            {
                for (int i = 0; i < members.Count; i++)
                {
                    if (members[i].ID == id)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        public int GetIndexFromName(String name)
        {
            lock (this.members)
            {
                for (int i = 0; i < members.Count; i++)
                {
                    if (members[i].NickName == name)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// 更新房间成员的状态
        /// </summary>
        /// <param name="member">需要更新的状态</param>
        /// <returns>是否是新成员</returns>
        public bool Update(Member member)
        {
            lock (this.members)
            {
                // GetIndex takes the same lock again, which the monitor allows on this thread, so
                // the lookup and the add-or-replace happen as one step.
                int index = GetIndex(member.ID);
                if(index == -1)
                {
                    members.Add(member);
                    return true;
                }
                members[index] = member;
            }
            return false;
        }

        public void Update(MemberList list)
        {
            if(list == this || list == null)
            {
                return;
            }
            Member[] copy;
            // The source is copied under its own lock, and that lock is released before each
            // Update takes this list's lock, so the two locks are never held together.
            lock (list.members)
            {
                copy = list.members.ToArray();
            }
            foreach (Member member in copy)
            {
                Update(member);
            }
        }

        public void Remove(Member member)
        {
            lock (this.members)
            {
                int index = GetIndex(member.ID);
                if (index == -1)
                {
                    return;
                }
                members.RemoveAt(index);
            }
        }

    }
}
