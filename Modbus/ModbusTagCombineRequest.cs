/*
 * Groups ModbusTagRequest objects that cover consecutive addresses of one entity table into a
 * single combined range, so that one Modbus transaction can serve all of them. AddRequest takes
 * its table, start address and read-only flag from the first request. After that it only appends
 * requests that begin exactly where the range ends, match both, and keep the total within
 * ModbusHelper.MAX_WRITE_QTY. The buffer methods walk the members in insertion order with a
 * running offset, so each member handles its own slice of one flat register array. IsToUpdate and
 * IsChanged are ORed together from the members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Seal.Modbus
{
	public class ModbusTagCombineRequest : IModbusQueueItem
	{
		private int _RequestAddress;
		public int RequestAddress
		{
			get
			{
				return _RequestAddress;
			}
			set
			{
				_RequestAddress = value;
			}
		}

		private ModbusEntityTable _RequestEntity;
		public ModbusEntityTable RequestEntity
		{
			get
			{
				return _RequestEntity;
			}
			set
			{
				_RequestEntity = value;
			}
		}

		public bool IsToMonitor		{get; set;}
		public bool IsReadOnly		{get; set;}

		public bool IsToUpdate		{get; set;}	// Your Request (setting stage) IsToUpdate == true, if the request is to be updated
		public bool IsChanged		{get; set;}	// Modbus returns this value, if the register values have been changed

		/// <summary>
		/// Insertion order is also address order, because AddRequest only appends contiguous
		/// requests; the buffer offsets depend on this order.
		/// </summary>
		private List<ModbusTagRequest> _requests;

		/// <summary>
		/// Recomputed by ModbusHelper from the current table and start address on every read, so it
		/// follows any change to RequestAddress.
		/// </summary>
		public int ModiconEntityNumber
		{
			get
			{
				return ModbusHelper.GetModiconEntityNumber(_RequestEntity, _RequestAddress);
			}
		}

		public int ExtendedEntityNumber
		{
			get
			{
				return ModbusHelper.GetExtendedEntityNumber(_RequestEntity, _RequestAddress);
			}
		}

		public int SortOrder
		{
			get
			{
				return ModbusHelper.GetSortOrder(_RequestEntity, _RequestAddress);
			}
		}

		private int _RequestQuantity;
		public int RequestQuantity
		{
			get
			{
				return _RequestQuantity;
			}
			set
			{
				_RequestQuantity = value;
			}
		}

		public event ModbusRequestEventHandler Subscribe;

		public String Name;

		public ModbusTagCombineRequest()
		{
			Name			 = null;
			IsToMonitor		 = false;
			IsReadOnly		 = false;
			IsToUpdate		 = false;	// Request[Out]: With request, with modbus setting
			IsChanged		 = false;	// Request[In ]: Value Change detected

			RequestEntity 	 = ModbusEntityTable.HoldingRegister;
			// An address of -1 with a quantity of 0 marks an empty group; the first accepted
			// AddRequest overwrites both.
			RequestAddress	 = -1;
			RequestQuantity	 = 0;

			_requests		 = new List<ModbusTagRequest>();
		}

		public ModbusTagCombineRequest(ModbusTagRequest request)
		{
			_requests		 = new List<ModbusTagRequest>();

			// Applies the same validity test as AddRequest, so an invalid or null request leaves
			// the group empty.
			if (request != null && request.RequestAddress >= 0 && request.RequestQuantity > 0)
			{
				RequestEntity   = request.RequestEntity;
				IsReadOnly      = request.IsReadOnly;
				RequestAddress  = request.RequestAddress;
				RequestQuantity = request.RequestQuantity;

				// These flags are only ever raised here, so the group is flagged if any member is.
				if (request.IsToUpdate) {IsToUpdate = true;}
				if (request.IsToMonitor){IsToMonitor = true;}

				_requests.Add(request);
			}
			else
			{
				RequestEntity   = ModbusEntityTable.HoldingRegister;
				RequestAddress  = -1;
				RequestQuantity = 0;

				Name			= null;
				IsToMonitor		= false;
				IsReadOnly		= false;
				IsToUpdate		= false;
				IsChanged		= false;
			}
		}

		protected virtual void OnPublish(EventArgs e)
		{
			if (Subscribe != null)
			{
				Subscribe(this, e);
			}
		}

		public bool AddRequest(ModbusTagRequest request)
		{
			if (request != null && request.RequestAddress >= 0 && request.RequestQuantity > 0)
			{
				// A repeated request reports success without extending the range or adding a
				// second list entry.
				if (_requests.Contains(request))
				{
					return true;
				}
				if (_requests.Count == 0)
				{
					RequestEntity   = request.RequestEntity;
					RequestAddress  = request.RequestAddress;
					RequestQuantity = request.RequestQuantity;
					IsReadOnly		= request.IsReadOnly;

					if (request.IsToUpdate) {IsToUpdate = true;}
					if (request.IsToMonitor){IsToMonitor = true;}
					_requests.Add(request);
					//
					// DEBUG
					//
					Console.WriteLine(String.Format("--- {0}:{1}",ModiconEntityNumber, RequestQuantity));
					return true;
				}
				else if (IsReadOnly == request.IsReadOnly
					&&   RequestEntity == request.RequestEntity
					&&   RequestAddress + RequestQuantity == request.RequestAddress
					&&   RequestQuantity + request.RequestQuantity <= ModbusHelper.MAX_WRITE_QTY)
				{
					//
					// DEBUG
					//
                    Console.WriteLine(String.Format("ADD {0}:{1}", request.ModiconEntityNumber, request.RequestQuantity));
					Console.WriteLine(String.Format("--- {0}:{1}", ModiconEntityNumber, RequestQuantity));
					// The range has passed the contiguity check. For example, a group at 100 with
					// quantity 4 accepts a request at 104 with quantity 3 and becomes 100 with
					// quantity 7. A request at 103 or 105 is rejected.
					RequestQuantity += request.RequestQuantity;

					if (request.IsToUpdate) {IsToUpdate = true;}
					if (request.IsToMonitor){IsToMonitor = true;}

					_requests.Add(request);
					return true;
				}
			}
            //
            // DEBUG
            //
            if (request != null)
            {
                Console.WriteLine(String.Format("OUT {0}:{1}", request.ModiconEntityNumber, request.RequestQuantity));
            }
			// Reached for a null, invalid, non-contiguous or mismatched request, or one that would
			// exceed the limit; the caller has to place it in another group.
			return false;
		}


		/*
		 * notify update status after the request is serviced
		 */
		public void NotifyUpdate()
		{
			if (_requests != null)
			{
				foreach (ModbusTagRequest request in _requests)
				{
					request.NotifyUpdate();
				}
			}
		}


		public bool OwnAddress(ModbusEntityTable table, int addr)
		{
			// The range is half-open: with address 100 and quantity 4, addresses 100 to 103 match
			// and 104 does not.
			if (table == RequestEntity && addr >= RequestAddress && addr < RequestAddress + RequestQuantity)
			{
				return true;
			}

			return false;
		}


		public bool OwnAddress(ModbusEntityTable table, int addr, int qty)
		{
			// Overlap test. A group covering 100..103 overlaps addr 98 with qty 3 (98..100), but
			// not addr 96 with qty 4 (96..99).
			if ( (table == RequestEntity)
			&&   (addr < RequestAddress + RequestQuantity)
			&&   (addr + qty > RequestAddress) )
			{
				return true;
			}

			return false;
		}


		public int GetOffsetOfAddress(ModbusEntityTable table, int addr)
		{
			if (table == RequestEntity && addr >= RequestAddress && addr < RequestAddress + RequestQuantity)
			{
				return addr - RequestAddress;
			}

			return -1;
		}


		public bool OwnModiconEntityNumber(int modiconnum)
		{
			if (modiconnum >= ModiconEntityNumber && modiconnum < ModiconEntityNumber + RequestQuantity)
			{
				return true;
			}

			return false;
		}


		public bool OwnModiconEntityNumber(int modiconnum, int qty)
		{
			// The same overlap test as above, applied to Modicon numbers and written in negated
			// form.
			if ( modiconnum                   >= (ModiconEntityNumber + RequestQuantity)
			||   (modiconnum + qty)			  <=  ModiconEntityNumber)
			{
				return false;
			}

			return true;
		}


		public int GetOffsetOfModiconEntityNumber(int modiconnum)
		{
			if (modiconnum >= ModiconEntityNumber && modiconnum < ModiconEntityNumber + RequestQuantity)
			{
				return modiconnum - ModiconEntityNumber;
			}

			return -1;
		}


		/*
		 * clear all the values
		 *  - the data will be cleared in modbus master cache,
		 *    update notification will be enabled
		 */
		public void Clear()
		{
			if (_requests != null)
			{
				foreach(ModbusTagRequest request in _requests)
				{
					request.Clear();
				}
				// The flags are raised only when a member list exists; after Remove this method
				// does nothing.
				IsToUpdate = true;
				IsChanged  = true;
			}
		}

		/*
		 * set the data (from the buffer indicated by the offset value)
		 */
		public int SetReadBuffer(ref int[] buffer, int offset = 0, bool update = false)
		{
			int index = offset;
			if (_requests != null)
			{
				// Starts from IsToUpdate, so a pending update is reported as a change even if no
				// member value changed.
				bool changed = IsToUpdate;
				foreach(ModbusTagRequest request in _requests)
				{
					// Each member is given the running offset and returns how many values it took.
					// A result of 0 stops the walk, which leaves later members unfilled, and the
					// method returns the total taken.
					int res = request.SetReadBuffer(ref buffer, offset, update);
					if (res == 0)
					{
						break;
					}
					if (request.IsChanged)	// If any one is changed, then the IsChanged is set
					{
						changed = true;
					}
					offset += res;
				}
				IsChanged = changed;
				// Overwritten with the caller's argument, so a read with update false clears a
				// pending update request.
				IsToUpdate	= update;
			}
			return offset - index;
		}

		/*
		 * (in the list) get the data to the buffer
		 */
		public int[] GetReadBuffer()
		{
			// Sized to the whole combined range; slots that no member fills stay 0.
			int[] buffer = new int[RequestQuantity];
			buffer.Initialize();

			if (_requests != null)
			{
				int offset = 0;
				foreach (ModbusTagRequest request in _requests)
				{
					// The offset restarts at 0, so each member's values land at its position
					// relative to RequestAddress.
					int res = request.GetReadBuffer(ref buffer, offset);
					if (res == 0)
					{
						break;
					}
					offset += res;
				}
			}
			return buffer;
		}

		/*
		 * (from the buffer to make a list) get the data to the buffer
		 */
		public int GetReadBuffer(ref int[] buffer, int offset)
		{
			// Same walk as above, but into a caller-owned buffer at a given offset; the return
			// value lets the caller advance past this group.
			int index = offset;
			if (_requests != null)
			{
				foreach(ModbusTagRequest request in _requests)
				{
					int res = request.GetReadBuffer(ref buffer, offset);
					if (res == 0)
					{
						break;
					}
					offset += res;
				}
			}
			return offset - index;
		}

		/*
		 * (in the list) get the data from the buffer
		 */
		public int[] GetWriteBuffer()
		{
			// Collects the members' values into one array covering the full range, for use as a
			// single multi-register write.
			int[] buffer = new int[RequestQuantity];
			buffer.Initialize();

			if (_requests != null)
			{
				int offset = 0;
				foreach(ModbusTagRequest request in _requests)
				{
					int res = request.GetWriteBuffer(ref buffer, offset);
					if (res == 0)
					{
						break;
					}
					offset += res;
				}
			}

			return buffer;
		}

		/*
		 * (from the buffer to make a list) get the data from the buffer
		 */
		public int GetWriteBuffer(ref int[] buffer, int offset)
		{
			int index = offset;
			if (_requests != null)
			{
				foreach(ModbusTagRequest request in _requests)
				{
					int res = request.GetWriteBuffer(ref buffer, offset);
					if (res == 0)
					{
						break;
					}
					offset += res;
				}
			}
			return offset - index;
		}

		public override string ToString()
		{
			// When Name is null, the concatenation still produces " =".
			StringBuilder sb = new StringBuilder(Name + " =");
			foreach (ModbusTagRequest request in _requests)
			{
				sb.Append(request.ToString());
			}
			return sb.ToString();
		}

		/*
		 * Clear the internal data
		 */
		public void Remove()
		{
			// After this call, _requests is null, so the guarded buffer and notify methods skip
			// their loops.
			Name = null;
			if (_requests != null)
			{
				_requests.Clear();
				_requests = null;
			}
		}
	}
}
