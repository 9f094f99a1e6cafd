/* Stand-in for MAPI32.DLL, the Simple MAPI of a Windows mail client, off
   Windows. MAPISendMail writes each message it is handed as a text file into
   the folder that the environment variable MAPI_OUTBOX names; with no such
   folder there is no mail profile, and logging on fails. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

/* as Windows lays them out: ULONG is 32 bits, pointers and LHANDLE are pointer-sized */
typedef uint32_t ULONG;
typedef uintptr_t LHANDLE;

#define SUCCESS_SUCCESS 0
#define MAPI_E_FAILURE 2
#define MAPI_E_LOGIN_FAILURE 3
#define MAPI_E_ATTACHMENT_NOT_FOUND 11
#define MAPI_CC 2

typedef struct {
  ULONG reserved, recipClass;
  char *name, *address;
  ULONG eIDSize;
  void *entryID;
} MapiRecipDesc;

typedef struct {
  ULONG reserved, flags, position;
  char *path, *name;
  void *type;
} MapiFileDesc;

typedef struct {
  ULONG reserved;
  char *subject, *noteText, *messageType, *dateReceived, *conversationID;
  ULONG flags;
  MapiRecipDesc *originator;
  ULONG recipCount;
  MapiRecipDesc *recips;
  ULONG fileCount;
  MapiFileDesc *files;
} MapiMessage;

static const char *outbox(void)
{
  struct stat st;
  const char *dir = getenv("MAPI_OUTBOX");
  return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? dir : NULL;
}

/* the program builds Windows paths: '\' is '/' here */
static void unixPath(const char *in, char *out, size_t size)
{
  size_t i;
  for (i = 0; in[i] && i + 1 < size; i++)
    out[i] = in[i] == '\\' ? '/' : in[i];
  out[i] = 0;
}

ULONG MAPILogon(uintptr_t uiParam, char *profileName, char *password, ULONG flags, ULONG reserved, LHANDLE *session)
{
  if (!outbox())
    return MAPI_E_LOGIN_FAILURE;
  *session = 1;
  return SUCCESS_SUCCESS;
}

ULONG MAPILogoff(LHANDLE session, uintptr_t uiParam, ULONG flags, ULONG reserved)
{
  return SUCCESS_SUCCESS;
}

ULONG MAPISendMail(LHANDLE session, uintptr_t uiParam, MapiMessage *message, ULONG flags, ULONG reserved)
{
  static int sent = 0;
  const char *dir = outbox();
  char file[4096], path[4096];
  FILE *mail;
  ULONG i;

  if (!dir)
    return MAPI_E_LOGIN_FAILURE;
  for (i = 0; i < message->fileCount; i++)
  {
    unixPath(message->files[i].path, path, sizeof path);
    if (access(path, F_OK) != 0)
      return MAPI_E_ATTACHMENT_NOT_FOUND;
  }
  snprintf(file, sizeof file, "%s/mail-%d-%d.txt", dir, (int)getpid(), ++sent);
  mail = fopen(file, "w");
  if (!mail)
    return MAPI_E_FAILURE;
  for (i = 0; i < message->recipCount; i++)
  {
    MapiRecipDesc *recip = &message->recips[i];
    fprintf(mail, "%s: %s\n", recip->recipClass == MAPI_CC ? "Cc" : "To",
      recip->address ? recip->address : recip->name);
  }
  fprintf(mail, "Subject: %s\n", message->subject ? message->subject : "");
  for (i = 0; i < message->fileCount; i++)
  {
    unixPath(message->files[i].path, path, sizeof path);
    fprintf(mail, "Attachment: %s\n", path);
  }
  fprintf(mail, "\n%s\n", message->noteText ? message->noteText : "");
  fclose(mail);
  return SUCCESS_SUCCESS;
}
