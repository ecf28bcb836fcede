/* Stand-in de DPAPI de Windows (crypt32.dll) sous Linux, construit en libcrypt32.dll.so : CryptProtectData et
   CryptUnprotectData, avec les signatures que declarent les deux classes Dpapi. La cle vient de l'identifiant de la
   machine et de l'utilisateur : ce qui est protege ne se relit que par le meme utilisateur sur la meme machine.
   AES-256-GCM : une donnee que ce stand-in n'a pas protegee, ou protegee pour un autre, ne se relit pas (FALSE).
   Le tampon rendu se libere avec LocalFree (kernel32.c). */
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/sha.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { unsigned int taille; unsigned char *donnees; } blob;

enum { ENTETE = 4, NONCE = 12, SCEAU = 16 };
static const unsigned char marque[ENTETE] = { 'D', 'P', 'A', '1' };

static void cle(unsigned char k[32])
{
    char machine[64] = "", texte[128];
    FILE *f = fopen("/etc/machine-id", "r");
    if (f) { if (!fgets(machine, sizeof machine, f)) machine[0] = 0; fclose(f); }
    int n = snprintf(texte, sizeof texte, "DPAPI|%s|%u", machine, (unsigned)getuid());
    SHA256((unsigned char *)texte, (size_t)n, k);
}

int CryptProtectData(blob *entree, const void *description, blob *entropie, void *reserve, void *invite, unsigned drapeaux, blob *sortie)
{
    unsigned char k[32];
    unsigned int total = ENTETE + NONCE + entree->taille + SCEAU;
    unsigned char *o = malloc(total);
    int n, ok;
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    cle(k);
    memcpy(o, marque, ENTETE);
    ok = RAND_bytes(o + ENTETE, NONCE) == 1
        && EVP_EncryptInit_ex(c, EVP_aes_256_gcm(), NULL, k, o + ENTETE)
        && EVP_EncryptUpdate(c, o + ENTETE + NONCE, &n, entree->donnees, (int)entree->taille)
        && EVP_EncryptFinal_ex(c, o + ENTETE + NONCE + n, &n)
        && EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, SCEAU, o + total - SCEAU);
    EVP_CIPHER_CTX_free(c);
    if (!ok) { free(o); return 0; }
    sortie->taille = total;
    sortie->donnees = o;
    return 1;
}

int CryptUnprotectData(blob *entree, void **description, blob *entropie, void *reserve, void *invite, unsigned drapeaux, blob *sortie)
{
    unsigned char k[32];
    unsigned int taille;
    unsigned char *o;
    int n, ok;
    EVP_CIPHER_CTX *c;
    if (entree->taille < ENTETE + NONCE + SCEAU || memcmp(entree->donnees, marque, ENTETE) != 0) return 0;
    taille = entree->taille - ENTETE - NONCE - SCEAU;
    o = malloc(taille + 1);
    c = EVP_CIPHER_CTX_new();
    cle(k);
    ok = EVP_DecryptInit_ex(c, EVP_aes_256_gcm(), NULL, k, entree->donnees + ENTETE)
        && EVP_DecryptUpdate(c, o, &n, entree->donnees + ENTETE + NONCE, (int)taille)
        && EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, SCEAU, entree->donnees + entree->taille - SCEAU)
        && EVP_DecryptFinal_ex(c, o + n, &n) > 0;
    EVP_CIPHER_CTX_free(c);
    if (!ok) { free(o); return 0; }
    if (description) *description = NULL;
    sortie->taille = taille;
    sortie->donnees = o;
    return 1;
}
