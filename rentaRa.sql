create table userX (sid int primary key, name text, stype int, statusX int, outEmail text);
create table messageX (sid int primary key, modello text, statusX int, sender int, senderSource text, ownerX int, receiver text, outReceiver text, outCopyTo text, subject text, subSubject text, priority int, contentX text, attachment text, createdTime datetime, outStatusX int, outErrorInfo text, tempA text);
create table taskX (sid int primary key, alertTime datetime, overTimeActions text, overTimeNext datetime);
