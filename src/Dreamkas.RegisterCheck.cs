/*
 * Registers one receipt on the fiscal device by sending numbered commands through RunCommand,
 * checking each reply with IsCommandBad and returning as soon as a step is reported bad. For a
 * fiscal receipt it first puts the shift into an open state and validates marking codes on FFD 4
 * and later. It then opens either an ordinary receipt (0x30) or a correction (0x58); a non-fiscal
 * receipt is opened as a slip. Next it sends receipt-level agent, supplier and tag data and walks
 * CheckStrings to print text, images and barcodes and to register item lines. Finally it sends
 * payments, closes with 0x31 and fills RezultCommand. Answer, Error and Warning are reused by
 * every step, so each reply must be checked before the next command overwrites it.
 */
using System;
using System.Reflection;
using System.Text;

namespace NordeTo {
	public partial class Dreamkas:UnitPort {
		/// <summary>
		/// RezultCommand.Status is set to Ok only at the very end, after every step has passed or
		/// had its error cleared. Each early return leaves the result as the failed check left it.
		/// </summary>
		[Obfuscation(Feature="virtualization",Exclude=false)]
		public override void RegisterCheck( DataCommand DataCommand,RezultCommandKKm RezultCommand) {
			CalkPrintOnPage(this,DataCommand,false);
			string[] Answer=null;
			Error="";
			// PortOpen's result is kept in IsOpen, passed to every IsCommandBad call, and decides
			// whether PortClose runs on the unsupported-type exit and at the end.
			bool IsOpen = PortOpen();
			if (IsCommandBad(RezultCommand,null,IsOpen,false,"")) return;
			Start();
			if (!IsInit) ProcessInitDevice(false,false);
			// The same check is repeated after the possible ProcessInitDevice call, so a failure
			// during initialisation ends the method before any receipt command is sent.
			if (IsCommandBad(RezultCommand,null,IsOpen,false,"")) return;
			ClearOldCheck();
			if (DataCommand.IsFiscalCheck) {
				GetSessionStatus();
				// SessionOpen 3 leads to command 0x21, which the error text describes as closing
				// the shift. The status is then read again, so the following checks see the state
				// after that attempt.
				if (SessionOpen==3) {
					Answer=RunCommand(0x21,new string[] {CashierToStream(DataCommand.CashierName,DataCommand.CashierVATIN)},10000);
					if (IsCommandBad(RezultCommand,Answer,IsOpen,true,"Не удалось закрыть смену")) return;
					GetSessionStatus();
				}
				// If the status is still 3 after the close attempt, the receipt cannot be
				// registered: error code 56 is built and the method returns.
				if (DataCommand.IsFiscalCheck&&(SessionOpen==3)) {
					CreateTextError("56",Error);
					IsCommandBad(RezultCommand,null,IsOpen,true,"Не удалось зарегистрировать документ");
					return;
				}
				// Status 1 leads to command 0x23, which the error text describes as opening the
				// shift. It gets a 60 second timeout instead of the usual 10 seconds.
				if (DataCommand.IsFiscalCheck&&(SessionOpen==1)) {
					Answer=RunCommand(0x23,new string[] {CashierToStream(DataCommand.CashierName,DataCommand.CashierVATIN)},60000);
					if (IsCommandBad(RezultCommand,Answer,IsOpen,true,"Не удалось открыть смену")) return;
				}
			}

			if ((Kkm.FfdVersion>=4)&&(DataCommand.IsFiscalCheck)) {
				// The validation list stored here is searched later by barcode for each marked
				// item, to pass its ValidationResult to command 0x79.
				RezultCommand.MarkingCodeValidation=MarkingCodeValidationFromCheck(DataCommand,true);
				if (IsCommandBad(RezultCommand,null,IsOpen,false,"")) return;
			}

			if (DataCommand.IsFiscalCheck) GetCheckAndSession(RezultCommand,true,true);
			if (DataCommand.IsFiscalCheck) {
				// An empty or null TaxVariant falls back to the first entry of the device's
				// comma-separated list; for "0,2" it becomes "0". Corrections later run this value
				// through int.Parse.
				if (((DataCommand.TaxVariant=="")||(DataCommand.TaxVariant==null))) {
					string[] vat=Kkm.TaxVariant.Split(new char[]{','});
					DataCommand.TaxVariant=vat[0];
				}
			}
			bool IsCorrection=false;
			bool? ITextForPrint=null;
			// DocType carries 0x80 when NotPrint is set, plus a low code chosen by TypeCheck: 0
			// gives 2, 1 gives 3, 10 gives 6 and 11 gives 7. For example, NotPrint with TypeCheck
			// 1 gives 0x83, sent as the decimal string "131".
			byte DocType=(DataCommand.NotPrint==true)?(byte)0x80:(byte)0;
			int CorrectionFlags=0;
			if (DataCommand.IsFiscalCheck) {
				if (DataCommand.TypeCheck==0) {
					DocType+=2;
				} else if (DataCommand.TypeCheck==1) {
					DocType+=3;
				} else if (DataCommand.TypeCheck==10) {
					DocType+=6;
				} else if (DataCommand.TypeCheck==11) {
					DocType+=7;
				} else if (DataCommand.TypeCheck==2) {
					// TypeCheck 2, 3, 12 and 13 take the correction path instead, each starting
					// CorrectionFlags at its own base value (0, 0x40, 0x02, 0x22).
					IsCorrection=true;
					CorrectionFlags=0;
				} else if (DataCommand.TypeCheck==3) {
					IsCorrection=true;
					CorrectionFlags=0x0040;
				} else if (DataCommand.TypeCheck==12) {
					IsCorrection=true;
					CorrectionFlags=0x0002;
				} else if (DataCommand.TypeCheck==13) {
					IsCorrection=true;
					CorrectionFlags=0x0022;
				} else {
					// Any other TypeCheck sets this error and returns without sending a receipt
					// command.
					Error="Команда не поддерживается оборудованием";
					if (IsOpen) PortClose();
					return;
				}
			}
			if (DataCommand.IsFiscalCheck) {
				if (!IsCorrection) {
					//----- Frm_0 ---------------------------------------------------------------------
					Answer=RunCommand(0x30,new string[]{ DocType.ToString(),"",CashierToStream(DataCommand.CashierName,DataCommand.CashierVATIN), "",DataCommand.TaxVariant},10000);
					if (IsCommandBad(RezultCommand,Answer,IsOpen,false,"Не удалось открыть регистрацию чека")) return;
					//---------------------------------------------------------------------------------
					ITextForPrint=false;
				} else {
					// The flags are assembled by addition: 1 when CorrectionType is nonzero, the
					// numeric TaxVariant shifted left by two, then 32. For example, TypeCheck 3
					// with CorrectionType 1 and TaxVariant "1" gives 64+1+4+32 = 101. A
					// non-numeric TaxVariant makes int.Parse throw.
					CorrectionFlags+=((DataCommand.CorrectionType!=0)?1:0);  //  Признак формирования операции коррекции 
					CorrectionFlags+=int.Parse(DataCommand.TaxVariant)<<2;  // Признак системы налогообложения 
					CorrectionFlags+=32;  // Признак коррекции 
					// An empty or null base-document number is sent as a single space rather than
					// an empty field. A missing base date is replaced by a fixed default date in
					// both variants below.
					string CorrectionBaseNumber=((DataCommand.CorrectionBaseNumber!=null)&&(DataCommand.CorrectionBaseNumber!="" )?DataCommand.CorrectionBaseNumber:" ");
					//----- Frm_0x58 ---------------------------------------------------------------------
					if (Kkm.FfdVersion>=3) {
						// On FFD 3 and later every amount and tax field is sent as "0"; only the
						// cashier, flags, base date and base number carry data.
						Answer=RunCommand(0x58,new string[]{
						CashierToStream(DataCommand.CashierName,DataCommand.CashierVATIN),
						"0",
						"0",
						"0",
						"0",
						"0",
						CorrectionFlags.ToString(),
						DateToStream(DataCommand.CorrectionBaseDate??new DateTime(2001,1,1)),
						CorrectionBaseNumber,
						"",
						"0",
						"0",
						"0",
						"0",
						"0",
						"0",
						""
						});
					} else  {
						// Older versions send the amounts inside the correction command itself.
						// The electronic payment and the three cashless types are summed into one
						// field.
						Answer=RunCommand(0x58,new string[]{
						CashierToStream(DataCommand.CashierName,DataCommand.CashierVATIN),
						DecimalToStream(DataCommand.Cash),
						DecimalToStream( DataCommand.ElectronicPayment + DataCommand.CashLessType1 + DataCommand.CashLessType2 + DataCommand.CashLessType3 ),
						DecimalToStream(DataCommand.AdvancePayment),
						DecimalToStream(DataCommand.Credit),
						DecimalToStream(DataCommand.CashProvision),
						CorrectionFlags.ToString(),
						DateToStream(DataCommand.CorrectionBaseDate??new DateTime(2001,1,1)),
						CorrectionBaseNumber,
						"",
						DecimalToStream(DataCommand.SumTax18),
						DecimalToStream(DataCommand.SumTax10),
						DecimalToStream(DataCommand.SumTax0),
						DecimalToStream(DataCommand.SumTaxNone),
						DecimalToStream(DataCommand.SumTax118),
						DecimalToStream(DataCommand.SumTax110),
						""
						});
					}
					//---------------------------------------------------------------------------------
					if (IsCommandBad(RezultCommand,Answer,IsOpen ,true,"Ошибка при закрытии чека:")) return; 
				}
			} else {
				// A non-fiscal document uses DocType 1, or 0x81 with NotPrint, and is opened with
				// the caption "Слип-чек". It sets ITextForPrint to true, so its text lines go
				// through 0x40, while an ordinary fiscal receipt uses 0x49. A correction leaves
				// ITextForPrint null, so neither text command is sent for it.
				DocType++;
				//----- Frm_0 ---------------------------------------------------------------------
				Answer=RunCommand(0x30,new string[]{DocType.ToString(),"0", "Слип-чек",""  },10000);
				if (IsCommandBad(RezultCommand,Answer,IsOpen,false,"Не удалось открыть регистрацию чека")) return;
				//---------------------------------------------------------------------------------
				ITextForPrint=true;
			}
			if ( DataCommand.AgentSign !=null ){
				//----- Frm_0x57 ------------------------------------------------------------------
				byte agentSign=(byte)(1<<(int)DataCommand.AgentSign);
				Answer=RunCommand(0x57,new string[]{ "1057", "65", ( Kkm.FfdVersion==1?"Признак агента: ":""),"#"+agentSign.ToString() } ,10000);
				if (IsCommandBad(RezultCommand,Answer,IsOpen ,true,"Не удалось указать признак агента")) return; 
				//---------------------------------------------------------------------------------
			}
			if ( DataCommand.AgentData !=null ) {	
				// SetAgentData and SetPurveyorData send their own data. A false return stops the
				// receipt here without any further status change in this method.
				if (!SetAgentData(DataCommand.AgentData,IsOpen)) return;
			}
			if ( DataCommand.PurveyorData !=null ) {	// Данные о поставщике
				if (!SetPurveyorData(DataCommand.PurveyorData,IsOpen)) return;
			}
			//----------- Дополинтельные свойства в заголовке чека ---------------------------------
			if ((!IsCorrection)&&(DataCommand.IsFiscalCheck)) if (DataCommand.CheckProps!=null) foreach(DataCommand.CheckProp prop in DataCommand.CheckProps) if ( prop.PrintInHeader ) {
				string Caption="";
				switch (prop.Teg) {
					case 1005:Caption="Адрес оператора по переводу денежных средств";break;
					case 1016:Caption="ИНН оператора по переводу денежных средств";break;
					case 1026:Caption="Наименование оператора по переводу денежных средств";break;
					case 1044:Caption="Операция банковского агента";break;
					case 1045:Caption="Операция банковского субагента)";break;
					case 1073:Caption="Телефон банковского агента";break;
					case 1074:Caption="Телефон платежного агента";break;
					case 1075:Caption="Телефона оператора по переводу денежных средств";break;
					case 1082:Caption="Телефон банковского субагента";break;
					case 1083:Caption="Телефон платежного субагента";break;
					case 1119:Caption="Телефон оператора по приему платежей";break;
				}
				//----- Frm_0x57 ------------------------------------------------------------------
				Answer=RunCommand(0x57,new string[]{prop.Teg.ToString(),"1",Caption+": ",(string)prop.Prop } ,10000);
				if (IsCommandBad(RezultCommand,null,IsOpen ,true,"Ошибка передачи тега "+prop.Teg.ToString()+": ")) return; 
				//---------------------------------------------------------------------------------
			}
			//-------------------#1192 Дополнительный реквизит чека (БСО)---------------------------
			if (DataCommand.IsFiscalCheck) if ((DataCommand.AdditionalAttribute!=null)&&(DataCommand.AdditionalAttribute!="")) {
				//----- Frm_0x57 ------------------------------------------------------------------
				Answer=RunCommand(0x57,new string[]{ "1192", "1", "Доп. реквизит:", DataCommand.AdditionalAttribute },10000);
				// A failure to send attribute 1192 does not stop the receipt. It adds a warning
				// and clears Error so the following checks do not see it.
				if (IsCommandBad(RezultCommand,null,false ,false,"")) {
					Warning+="Не поддерживается передача поля AdditionalAttribute; ";
					Error="";	
				} 
				//---------------------------------------------------------------------------------
			}
			//---------------------------------------------------------------------------------
			//------------------ 1084 Дополинтельные произвольные свойства товара -------------
			int i;
			// At most the first AdditionalProp is handled, because every path through the loop
			// body breaks. Its name is written to row 2 of table 52. If it is a header property,
			// the first four parts of StrToArrayLen(prop.Prop,72) are sent with 0x49 using index
			// 3, since i has already been incremented.
			if ((!IsCorrection)&&(DataCommand.IsFiscalCheck)) if (DataCommand.AdditionalProps!=null) {
				if (DataCommand.NotPrint==false) {
					i=2;
					foreach(DataCommand.AdditionalProp prop in DataCommand.AdditionalProps) {
						SetValueInTable(52,i++,prop.NameProp,0);
						if (!prop.PrintInHeader) break;
						string[] arr=StrToArrayLen(prop.Prop,72);
						//----- Frm_0x49 ------------------------------------------------------------------
						Answer=RunCommand(0x49,new string[]{i.ToString(),"1",arr[0],arr[1],arr[2],arr[3] },10000);
						if (IsCommandBad(RezultCommand,null,IsOpen ,true,"Ошибка передачи произвольных полей ")) return; 
						//---------------------------------------------------------------------------
						if (prop.PrintInHeader) break;
					}
				}
			}
			//--------------------------------------------------------------------------------------
			ComDevice.PostCheck(DataCommand,this,false,false,false);
			//-------------- Нефистальные и фискальные строки ------------------------------------
			foreach(DataCommand.CheckString PrintString in DataCommand.CheckStrings ) {
				// Images and text are skipped when NotPrint is set, but item registration and
				// barcode handling below still run for the same string.
				if ((DataCommand.NotPrint==false)&&(PrintString!=null)&&(PrintString.PrintImage!=null)) PrintImage(PrintString.PrintImage);
				if ((DataCommand.NotPrint==false)&&(PrintString!=null)&&(PrintString.PrintText!=null)) {
					int add=0;
					// Font is mapped to the attribute byte sent with the text. Font 1 gives 49
					// (0x31), Font 2 gives 33 (0x21), Fonts 0 and 3 give 0, Font 4 gives 1, and
					// any other value passes through unchanged.
					switch (PrintString.PrintText.Font) {
						case 0: add=0;break;
						case 1: add=49;break;
						case 2: add=33;break;
						case 3: add=0;break;	// double normal
						case 4: add=1;break;	// double normal
						default: add=PrintString.PrintText.Font;break;
					}
					// The low three bits of the attribute select the entry in PrintingWidth, and
					// the width is halved when any bit of 0x32 is set. For Font 1, 49&7 = 1 and
					// 49&0x32 = 0x30, so the width is PrintingWidth[1]/2; Font 0 uses
					// PrintingWidth[0] in full.
					int Width=PrintingWidth[add & 7]/((add & 0x32)>0?2:1);
					string Line= PrintString.PrintText.Text;
					Line=GetPrintString(Line,Width,null);
					string Rest="";
					// Text longer than the width is cut into pieces of Width characters and sent one
					// piece per command until nothing is left.
					do	 {	// Печать строк длиной больше ширины ленты
						if (Line.Length>Width) {
							Rest=Line.Substring(Width);
							Line=Line.Substring(0,Width);
						} else {
							Rest="";
						}
						//----- Frm_0x40 ---------------------------------------------------------------------
						if (ITextForPrint==true) Answer=RunCommand(0x40,new string[]{ Line,add.ToString()} ,10000); 
						//---------------------------------------------------------------------------
						//----- Frm_0x49 ---------------------------------------------------------------------
						else if (ITextForPrint==false) Answer=RunCommand(0x49,new string[]{ "0",add.ToString(),Line} ,10000); 
						//---------------------------------------------------------------------------
						if (IsCommandBad(RezultCommand,Answer,IsOpen ,true,"Не удалось напечатать не фискальную строку")) return; 
						Line=Rest;
					} while (Rest!="");
				}	//	 ---	PrintText
				 
				//------------ Регистрация товаров по все фискальным строкам с ненулевым реквизитом количества  -------------
				if ((DataCommand.IsFiscalCheck)&&(Kkm.FfdVersion>=2)&&(PrintString!=null)&&(PrintString.Register!=null)&&(PrintString.Register.Quantity!=decimal.Zero)) {
					// In a correction on FFD 2, continue skips the rest of this string. That
					// includes the FFD 1 block and the barcode printing below.
					if (IsCorrection&&(Kkm.FfdVersion<3)) continue;	// Не печатаем ФС в чеках коррекции 1012
					
					// SplitRegisterString can give several parts for one string. Each part is
					// registered with its own Quantity, Price and StSkidka, while the name, tax,
					// department and other fields still come from PrintString.Register.
					Unit.DataCommand.Register[] regs=SplitRegisterString(PrintString); //Register_Division
					foreach(DataCommand.Register reg in regs) {
						byte tax=0;
						// The receipt's tax code is translated through Nalogs to the device's own
						// rate number. A code missing from Nalogs sets Error before the check, so
						// the line is not registered.
						if (Nalogs.ContainsKey((int)PrintString.Register.Tax)) tax=Nalogs[(int)PrintString.Register.Tax]; else {
							Error=$"Ставка налога \"{PrintString.Register.Tax}\" не запрограммирована в ККМ";
							if (IsCommandBad(RezultCommand,null,IsOpen,true,"Не удалось зарегистрировать фискальную строку")) return;
						}
							string BarCode="";
							// For FFD 4 and later, a marked item first sends 0x79 with subcommand
							// 15. It carries the raw code, the status from GetStatusMarkingCode,
							// the validation result found by BarCode in the list filled at the
							// start, and the measure of quantity.
							if ((Kkm.FfdVersion>=4)&&(PrintString.Register.GoodCodeData!=null)&&(!string.IsNullOrEmpty(PrintString.Register.GoodCodeData.TryBarCode))) {
								RezultCommandKKm.tMarkingCodeValidation tmarkbarcode=RezultCommand.MarkingCodeValidation.Find(Item=>Item.BarCode==PrintString.Register.GoodCodeData.BarCode);
								int scw= GetStatusMarkingCode(DataCommand.TypeCheck, PrintString.Register.PackageQuantity);
								//----- Frm_0x79 ---------------------------------------------------------------------
								Answer=RunCommand(0x79,new string[] {
									"15",
										PrintString.Register.GoodCodeData.TryBarCode,
										IntToStream(scw),
										"0",
										IntToStream((int)tmarkbarcode.ValidationResult),
										PrintString.Register.MeasureOfQuantity.ToString()
									} ,10000);
								//---------------------------------------------------------------------------------

								if (IsCommandBad(RezultCommand,Answer,IsOpen,true,"Не удалось зарегистрировать код маркировки")) return;
							}
							// For FFD 3 and earlier the marking code arrives as Base64 and is
							// rebuilt here into a text field for 0x24. Invalid Base64 makes
							// Convert.FromBase64String throw.
							if ((Kkm.FfdVersion<=3)&&(PrintString.Register.GoodCodeData!=null)&&(!string.IsNullOrEmpty(PrintString.Register.GoodCodeData.MarkingCodeBase64))) {
								byte[] buff=Convert.FromBase64String(PrintString.Register.GoodCodeData.MarkingCodeBase64);
								foreach(byte p in buff) {
									// Control bytes and "$" (36) are escaped as "$" followed by
									// two hex digits, for example 0x1D becomes "$1D". Other bytes
									// are converted through e866.
									if ((p<32)||(p==36)) BarCode+="$"+BitConverter.ToString(new byte[] { p }); else BarCode+=e866.GetString(new byte[] { p });
								}
							}
							// Command 0x24 is sent only when the line has a marking code, an
							// additional attribute, an agent sign or supplier data. Its fields
							// default to empty strings wherever the source is null.
							if ((BarCode!="")||(!string.IsNullOrEmpty(PrintString.Register.AdditionalAttribute))||(PrintString.Register.AgentSign!=null)||(PrintString.Register.PurveyorData!=null)) {
								Answer=RunCommand(0x24,new string[] {BarCode,
									((PrintString.Register.AdditionalAttribute==null)||(PrintString.Register.AdditionalAttribute=="")?"":PrintString.Register.AdditionalAttribute),
									(PrintString.Register.MeasurementUnit!=null)&&(Kkm.FfdVersion<=3)?PrintString.Register.MeasurementUnit:"",
									(PrintString.Register.AgentSign!=null)?IntToStream(1<<(int)PrintString.Register.AgentSign):"",
									(PrintString.Register.PurveyorData!=null ) &&  (PrintString.Register.PurveyorData.PurveyorVATIN !=null )?PrintString.Register.PurveyorData.PurveyorVATIN :"",
									(PrintString.Register.PurveyorData!=null ) &&  (PrintString.Register.PurveyorData.PurveyorPhone !=null )?PrintString.Register.PurveyorData.PurveyorPhone :"",
									(PrintString.Register.PurveyorData!=null ) &&  (PrintString.Register.PurveyorData.PurveyorName !=null )?PrintString.Register.PurveyorData.PurveyorName :"",
									(PrintString.Register.AgentData!=null ) &&  (PrintString.Register.AgentData.MoneyTransferOperatorAddress !=null )?PrintString.Register.AgentData.MoneyTransferOperatorAddress :"",
									(PrintString.Register.AgentData!=null ) &&  (PrintString.Register.AgentData.MoneyTransferOperatorVATIN !=null )?PrintString.Register.AgentData.MoneyTransferOperatorVATIN :"",
									(PrintString.Register.AgentData!=null ) &&  (PrintString.Register.AgentData.MoneyTransferOperatorName !=null )?PrintString.Register.AgentData.MoneyTransferOperatorName :"",
									(PrintString.Register.AgentData!=null ) &&  (PrintString.Register.AgentData.MoneyTransferOperatorPhone !=null )?PrintString.Register.AgentData.MoneyTransferOperatorPhone :"",
									(PrintString.Register.AgentData!=null ) &&  (PrintString.Register.AgentData.PayingAgentOperation !=null )?PrintString.Register.AgentData.PayingAgentOperation :"",
									(PrintString.Register.AgentData!=null ) &&  (PrintString.Register.AgentData.PayingAgentPhone !=null )?PrintString.Register.AgentData.PayingAgentPhone :"",
									(PrintString.Register.AgentData!=null ) &&  (PrintString.Register.AgentData.ReceivePaymentsOperatorPhone !=null )?PrintString.Register.AgentData.ReceivePaymentsOperatorPhone :""
								},10000);
								// A failure of 0x24 does not stop the receipt. Error is cleared
								// and one warning is added for each kind of data the line carried.
								if (IsCommandBad(null,Answer,false,false,"")) {
									Error="";
									if (PrintString.Register.GoodCodeData!=null) Warning+="Не поддерживается передача поля GoodCodeData; ";
									if (!string.IsNullOrEmpty(PrintString.Register.AdditionalAttribute)) Warning+="Не поддерживается передача поля AdditionalAttribute в фискальной строке; ";
									if (PrintString.Register.AgentSign!=null) Warning+="Не поддерживается передача поля AgentSign в фискальной строке; ";
									if (PrintString.Register.AgentData!=null) Warning+="Не поддерживается передача поля AgentData в фискальной строке; ";
								}
							}
							//------------ Данные о позиции товара  ---------------------------------------------
							//Frm_0x42
							Answer=RunCommand(0x42,new string[] { PrintString.Register.Name, 
								PrintString.Register.EAN13==null?"":PrintString.Register.EAN13, 
								DecimalToStream(reg.Quantity), 
								DecimalToStream(reg.Price), 
								tax.ToString(), 
								"",  
								PrintString.Register.Department.ToString(),
								"",
								Kkm.FfdVersion>=4?IntToStream(PrintString.Register.MeasureOfQuantity.Value):"",
								"",
								PrintString.Register.SignMethodCalculation.ToString(),
								PrintString.Register.SignCalculationObject.ToString(),
								PrintString.Register.CountryOfOrigin==null?"":PrintString.Register.CountryOfOrigin,
								PrintString.Register.CustomsDeclaration==null?"":PrintString.Register.CustomsDeclaration,
								(PrintString.Register.ExciseAmount==null)?DecimalToStream(decimal.Zero):DecimalToStream((decimal)PrintString.Register.ExciseAmount)
							  },10000); 
							if (IsCommandBad(null,Answer,false ,false,"")) {
								// Response code "03" triggers a retry with the shorter field set.
								// This drops measure, country, customs declaration and excise. Any
								// other failure on the first attempt stops the receipt.
								if ((Answer!=null)&&(Answer[2]=="03")) {
									Error="";
									Answer=RunCommand(0x42,new string[] { PrintString.Register.Name, 
																	PrintString.Register.EAN13==null?"":PrintString.Register.EAN13, 
																	DecimalToStream(reg.Quantity), 
																	DecimalToStream(reg.Price), 
																	tax.ToString(), 
																	"",  
																	PrintString.Register.Department.ToString(),
																	"",
																	"",
																	"",
																	PrintString.Register.SignMethodCalculation.ToString(),
					PrintString.Register.SignCalculationObject.ToString(),

										  },10000); 
									if (IsCommandBad(RezultCommand,Answer,IsOpen ,true,"Не удалось зарегистрировать фискальную строку")) return;
								} else if (IsCommandBad(RezultCommand,Answer,IsOpen ,true,"Не удалось зарегистрировать фискальную строку")) return;
							}
							//---------------------------------------------------------------------------------
							if (reg.StSkidka!="") {
								// A non-empty discount text from the split part is printed as a
								// plain 0x49 line after the item, unless NotPrint is set.
								if (DataCommand.NotPrint==false) {
									Answer=RunCommand(0x49,new string[]{ "0","0",reg.StSkidka},10000);
									if (IsCommandBad(RezultCommand,Answer,IsOpen ,true,"Не удалось напечатать не фискальную строку")) return;
								}
							}
					}	//	 ---	Register_Division
				}	// ---	 Если это Фискальный документ и есть фискальные строки
				//----- Регистрация товаров по всем фискальным строкам с ненулевым реквизитом количества ------------
				if ((DataCommand.IsFiscalCheck)&&(Kkm.FfdVersion==1)&&(PrintString!=null)&&(PrintString.Register!=null)&&(PrintString.Register.Quantity!=decimal.Zero)) {
					// For FFD 1 a correction with item lines is refused: the status is set to
					// Error directly and the method returns.
					if (IsCorrection) {
						Error="Недопустимо в чеке коррекции фискальные строки!";
						RezultCommand.Status=ExecuteStatus.Error;
						return;
					}
					// dif is the rounded Quantity×Price minus Amount, and its sign later picks the
					// storno flag. For Quantity 3, Price 3.34 and Amount 10.00, dif = 10.02 −
					// 10.00 = 0.02.
					decimal dif=decimal.Round(PrintString.Register.Quantity*PrintString.Register.Price,2,MidpointRounding.AwayFromZero) - PrintString.Register.Amount;
					dif=decimal.Round(dif,2,MidpointRounding.AwayFromZero);
					// The unit price is Amount/Quantity rounded to kopecks. It is lowered by 0.01
					// when that rounding pushes the line above Amount. For Amount 10.00 and
					// Quantity 6, 1.6667 rounds to 1.67, and 6×1.67 = 10.02 > 10.00, so d becomes
					// 1.66.
					decimal d=decimal.Round(PrintString.Register.Amount/PrintString.Register.Quantity,2,MidpointRounding.AwayFromZero);
					decimal prowsum=decimal.Round(d*PrintString.Register.Quantity,2,MidpointRounding.AwayFromZero);
					if (prowsum>PrintString.Register.Amount) d=d-0.01M;
					decimal s=decimal.Round(d*PrintString.Register.Quantity,2,MidpointRounding.AwayFromZero);
					decimal q=PrintString.Register.Quantity;
					decimal qrow2=0;
					decimal dif2=0;
					decimal s2=0;
					// If d×Quantity still misses Amount and Quantity is above 1, one unit is split
					// off into a second line priced at the remainder. For 3 units and 10.00: d =
					// 3.33 and s = 9.99, so the first line becomes 2×3.33 = 6.66 and the second
					// 1×3.34, which totals 10.00.
					if (((s-PrintString.Register.Amount)!=decimal.Zero)&&(PrintString.Register.Quantity>decimal.One)) {
						q=q-decimal.One;
						s=decimal.Round(d*q,2,MidpointRounding.AwayFromZero);
						qrow2=decimal.One;
						dif2=PrintString.Register.Amount-s;
						s2=decimal.Round(dif2*qrow2,2,MidpointRounding.AwayFromZero);
					}
					// Pass 0 registers the main line and pass 1 the split-off unit. When no split
					// happened, qrow2 and dif2 are zero, so the second pass sends nothing.
					for(int zz=0;zz<2;zz++) {
						if (zz==1) {
							q=qrow2;
							s=s2;
							d=dif2;
						}
						if ((d!=decimal.Zero)||(q!=decimal.Zero)) {
							// On the second pass the price is recomputed from s2/qrow2. With qrow2
							// always 1 here, that is s2 itself.
							if (zz==1) d=decimal.Round(s/q,2,MidpointRounding.AwayFromZero);
							byte tax=0;
							if (Nalogs.ContainsKey((int)PrintString.Register.Tax)) tax=Nalogs[(int)PrintString.Register.Tax]; else {
								Error=$"Ставка налога \"{PrintString.Register.Tax}\" не запрограммирована в ККМ";
								if (IsCommandBad(RezultCommand,null,IsOpen,true,"Не удалось зарегистрировать фискальную строку")) return;
							}
							//------- Сторнирование ------
							string stor="0";
							decimal ssum=0;
							// A positive dif gives storno flag 2 and a negative one flag 4, with
							// ssum set to the gap between d×q and the rounded sum s. In the 10.00
							// example both lines give ssum 0, because each s equals d×q exactly.
							if (dif>decimal.Zero) {
								stor="2";
								ssum=-s+d*q;
							} else if (dif<decimal.Zero) {
								stor="4";
								ssum=s-d*q;
							}
							//Frm_0x42
							Answer=RunCommand(0x42,new string[] { PrintString.Register.Name, 
							PrintString.Register.EAN13==null?"":PrintString.Register.EAN13, 
							DecimalToStream(q),         // Количество
							DecimalToStream(d),         // Цена
							 tax.ToString(),            // Ставка НДС
							 "",                        // Секция товара
							 PrintString.Register.Department.ToString(),
							 stor,                      // Признак сторнирования
							 "",                        // Тип лотереи
							 DecimalToStream(ssum)      // Сумма сторнирования
							  },10000); 
							if (IsCommandBad(RezultCommand,Answer,IsOpen ,true,"Не удалось зарегистрировать фискальную строку")) return;
							//---------------------------------------------------------------------------------
						} // if ((d!=decimal.Zero)||(q!=decimal.Zero)) 
					} // for(int zz=0;zz<2;zz++)
				}	// ---	 Если это Фискальный документ и есть фискальные строки
				// A barcode is printed only when its type is non-empty and NotPrint is off. A
				// false return from PrintBarCode stops the receipt.
				if ((DataCommand.NotPrint==false)&&(PrintString!=null)&&(PrintString.BarCode!=null)&&(PrintString.BarCode.BarcodeType!="")) {
					if (!PrintBarCode(PrintString.BarCode)) return;
				} 
			}	// ---- foreach(DataCommand.CheckString PrintString in DataCommand.CheckStrings 
			//-------------- Дополинтельные *свойства в теле чека ------------------------------------
			if ((!IsCorrection)&&(DataCommand.IsFiscalCheck)) if (DataCommand.CheckProps!=null) foreach(DataCommand.CheckProp prop in DataCommand.CheckProps) if (!prop.PrintInHeader) {
				string Caption="";
				switch (prop.Teg) {
					case 1005:Caption="Адрес оператора по переводу денежных средств";break;
					case 1016:Caption="ИНН оператора по переводу денежных средств";break;
					case 1026:Caption="Наименование оператора по переводу денежных средств";break;
					case 1044:Caption="Операция банковского агента";break;
					case 1045:Caption="Операция банковского субагента)";break;
					case 1073:Caption="Телефон банковского агента";break;
					case 1074:Caption="Телефон платежного агента";break;
					case 1075:Caption="Телефона оператора по переводу денежных средств";break;
					case 1082:Caption="Телефон банковского субагента";break;
					case 1083:Caption="Телефон платежного субагента";break;
					case 1119:Caption="Телефон оператора по приему платежей";break;
				}
				//----- Frm_0x57 ------------------------------------------------------------------
				Answer=RunCommand(0x57,new string[]{prop.Teg.ToString(),"1",Caption+": ",(string)prop.Prop } ,10000);
				if (IsCommandBad(RezultCommand,null,IsOpen ,true,"Ошибка передачи тега "+prop.Teg.ToString()+": ")) return; 
				//---------------------------------------------------------------------------------
			}
			//------------------ 1084 Дополинтельные произвольные свойства товара -------------
			if ((!IsCorrection)&&(DataCommand.IsFiscalCheck)) if (DataCommand.AdditionalProps!=null) {
				if (DataCommand.NotPrint==false) {
					i=2;
					foreach(DataCommand.AdditionalProp prop in DataCommand.AdditionalProps) {
						SetValueInTable(52,i++,prop.NameProp,0);
						if (prop.PrintInHeader) break;
						string[] arr=StrToArrayLen(prop.Prop,72);
						//----- Frm_0x49 ------------------------------------------------------------------
						Answer=RunCommand(0x49,new string[]{i.ToString(),"1",arr[0],arr[1],arr[2],arr[3] },10000);
						if (IsCommandBad(RezultCommand,null,IsOpen ,true,"Ошибка передачи произвольных полей ")) return; 
						//---------------------------------------------------------------------------
						break;
					}
				}
			}
			//------------------#1031 Наличные---------------
			if ((Kkm.FfdVersion>=2)&&(DataCommand.IsFiscalCheck)) {
				// On FFD 4 and later, corrections also get payments and the close below; with
				// older FFD a correction gets neither in this block. Each payment type is sent
				// only when its amount is nonzero: cash as 0, all cashless kinds summed as 1, then
				// 13, 14 and 15 for the advance, credit and provision sums.
				if ((!IsCorrection)||(Kkm.FfdVersion>=4)) {
				if (DataCommand.Cash!= 0) Answer=RunCommand(0x47,new string[]{"0",DecimalToStream(DataCommand.Cash), "" },10000);
				//------------------#1081 Безналично---------------
				if ( DataCommand.ElectronicPayment + DataCommand.CashLessType1 + DataCommand.CashLessType2 + DataCommand.CashLessType3 !=0) Answer=RunCommand(0x47,new string[]{"1",DecimalToStream( DataCommand.ElectronicPayment + DataCommand.CashLessType1 + DataCommand.CashLessType2 + DataCommand.CashLessType3 ), "" },10000);
				//------------------#1215 Сумма по чеку (БСО) предоплатой (зачетом аванса и/или предыдущего платежа)---------------
				if (DataCommand.AdvancePayment!=0) 	Answer=RunCommand(0x47,new string[]{"13",DecimalToStream(DataCommand.AdvancePayment), "" },10000);
				//------------------#1216 Сумма по чеку (БСО) постоплатой (в кредит)---------------
				if (DataCommand.Credit!=0) Answer=RunCommand(0x47,new string[]{"14",  DecimalToStream(DataCommand.Credit), "" },10000);
				//------------------#1217 Сумма по чеку (БСО) встречным предоставлением---------------
				if (DataCommand.CashProvision!=0) Answer=RunCommand(0x47,new string[]{"15",DecimalToStream(DataCommand.CashProvision), "" },10000);
				// One check covers all payment commands and is given no reply, so individual
				// payment replies are not inspected.
				if (IsCommandBad(RezultCommand,null,IsOpen,true,"Не удалось передать оплату")) return;
				// Закрытие документа (чека)
				//Frm_0x31
				Answer=RunCommand(0x31,new string[]{
						"0",                                      // Налоговая группа смещения
						DataCommand.ClientAddress,				  // Адрес получателя (покупателя)
						"0",                                      // Номер кассира (ID)
						DataCommand.PlaceMarket == null ? "" : DataCommand.PlaceMarket,// Адрес интернет-магазина
						"",  	                                  // Номер автомата
						"",   	                                  // Номер чека
						DataCommand.UserAttribute == null ? "" : DataCommand.UserAttribute.Name,// Наименование дополнительного реквизита пользователя
						DataCommand.UserAttribute == null ? "" : DataCommand.UserAttribute.Value,// Значение дополнительного реквизита пользователя
						DataCommand.ClientInfo==null?"":DataCommand.ClientInfo,// Данные о получателе (покупателе)
						DataCommand.ClientINN==null?"":DataCommand.ClientINN// ИНН получателя (покупателя)
					},10000);
				// Unlike the item-line checks, the first close attempt is tested with a null
				// result object, so a failure does not go to RezultCommand until the retry or the
				// else branch decides.
				if (IsCommandBad(null,Answer,false ,false,"")) {
					// As with item lines, code "03" retries closing without the buyer,
					// user-attribute and machine fields; any other failure stops the receipt.
					if ((Answer!=null)&&(Answer[2]=="03")) {
						Error="";
						Answer=RunCommand(0x31,new string[]{
							"0",                                      // Налоговая группа смещения
							DataCommand.ClientAddress,				  // Адрес получателя (покупателя)
							"0",                                      // Номер кассира (ID)
							DataCommand.PlaceMarket==null?"":DataCommand.PlaceMarket// Адрес интернет-магазина
						},10000);
						if (IsCommandBad(RezultCommand,Answer,IsOpen,true,"Ошибка при закрытии чека:")) return; 
					} else if (IsCommandBad(RezultCommand,Answer,IsOpen,true,"Ошибка при закрытии чека:")) return;
				}
				// The receipt number is read from the fourth field of the close reply; a
				// non-numeric value makes long.Parse throw. The QR link and the session receipt
				// number are then filled from GetUrlDoc and OldSessionCheckNumber.
				RezultCommand.CheckNumber=long.Parse(Answer[3]);
				RezultCommand.QRCode =GetUrlDoc(true);
				RezultCommand.SessionCheckNumber=(int)OldSessionCheckNumber;
				// On FFD 4 and later a fiscal receipt ends with 0x79 subcommand 3, whose reply is
				// not checked here.
				if (Kkm.FfdVersion>=4) Answer=RunCommand(0x79,new string[] { "3" },10000);
				}
			} else if (!DataCommand.IsFiscalCheck) {
				// A non-fiscal slip is closed with only the first two close fields.
				Answer=RunCommand(0x31,new string[]{"0",""},10000);
				if (IsCommandBad(RezultCommand,Answer,IsOpen ,true,"Ошибка при закрытии чека:")) return; 
			}
			//--------------------------------------------------------------------------------	
			if ((Kkm.FfdVersion>=4)&&(!DataCommand.IsFiscalCheck)) {
				// A fiscal receipt has sent this above. Errors from this marking-code command are
				// cleared, so it never fails an already closed receipt.
				Answer=RunCommand(0x79,new string[] { "3" },10000);	// Подтвержднение выведенных из оборота КИЗ
				Error="";
			}
			// A sound request sends 0x82 with 1000, and any error from it is cleared so it cannot
			// fail the receipt.
			if (DataCommand.Sound) {
				Answer=RunCommand(0x82,new string[]{ "1000"},10000); 
				Error="";
			}
			// Error is cleared before success is reported, so leftovers from steps that were
			// allowed to fail are not returned with an Ok status.
			Error = "";
			// The port is closed only when PortOpen returned true at the start.
			if (IsOpen) PortClose();
			RezultCommand.Status=ExecuteStatus.Ok;
		}
	}
}
